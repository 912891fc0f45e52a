/*
 * Despawn event for a tower; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class TowerDespawnEvent : DespawnEvent
    {
        public TowerDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
