/*
 * Spawn event for a box; it carries only the inherited spawn position.
 */
using System.Numerics;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class BoxSpawnEvent : SpawnEvent
    {
        public BoxSpawnEvent(Vector3 position) : base(position)
        {
        }
    }
}
