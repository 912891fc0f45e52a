/*
 * Despawn event for a vehicle; it carries only the inherited entity id.
 */
namespace Hellmets.Core.ECS.Events.DespawnEvents
{
    public class VehicleDespawnEvent : DespawnEvent
    {
        public VehicleDespawnEvent(byte entityId) : base(entityId)
        {
        }
    }
}
