/*
 * Base class for per-tick systems: stores the tick rate and declares HandleEvents(world, dt),
 * which subclasses implement to process one tick.
 */
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Systems
{
    public abstract class SimulationSystem
    {
        protected int TicksPerSecond { get; private set; }

        public SimulationSystem(int ticksPerSecond)
        {
            TicksPerSecond = ticksPerSecond;
        }

        public abstract void HandleEvents(World world, float dt);
    }
}
