/*
 * Despawn event for an item; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class ItemDespawnEvent : DespawnEvent
    {
        public ItemDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
