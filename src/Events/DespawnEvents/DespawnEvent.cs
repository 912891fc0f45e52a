/*
 * Base for despawn events: holds the byte id of the entity to remove, fixed at construction.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public abstract class DespawnEvent
    {
        public byte EntityId { get; private set; }

        protected DespawnEvent(byte entityId)
        {
            EntityId = entityId;
        }
    }
}
