/*
 * Despawn event for a box; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class BoxDespawnEvent : DespawnEvent
    {
        public BoxDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
