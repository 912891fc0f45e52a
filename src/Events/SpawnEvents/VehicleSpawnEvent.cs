/*
 * Spawn event for a vehicle; adds the vehicle type to the inherited position, and both are fixed
 * at construction.
 */
using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class VehicleSpawnEvent : SpawnEvent
    {
        public VehicleType Type { get; }

        public VehicleSpawnEvent(Vector3 position, VehicleType type) : base(position)
        {
            Type = type;
        }
    }
}
