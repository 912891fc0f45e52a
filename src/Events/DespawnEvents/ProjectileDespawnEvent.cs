/*
 * Despawn event for a projectile; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class ProjectileDespawnEvent : DespawnEvent
    { 
        public ProjectileDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
