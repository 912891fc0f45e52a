/*
 * Despawn event for a hellmet; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class HellmetDespawnEvent : DespawnEvent
    {
        public HellmetDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
