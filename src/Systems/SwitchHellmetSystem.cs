/*
 * Forwards each queued switch request, in list order, to world.SwitchHellmet with its base id.
 */
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Systems
{
    public class SwitchHellmetSystem : SimulationSystem
    {
        public SwitchHellmetSystem(int ticksPerSecond) : base(ticksPerSecond) { }

        public override void HandleEvents(World world, float dt)
        {
            world._switchHellmetEvents.ForEach(@event => world.SwitchHellmet(@event._baseId));
        }
    }
}
