/*
 * Base for spawn events: holds the world position, set once through the derived constructor.
 */
using System.Numerics;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public abstract class SpawnEvent
    {
        public Vector3 Position { get; private set; }

        protected SpawnEvent(Vector3 position)
        {
            Position = position;
        }
    }
}
