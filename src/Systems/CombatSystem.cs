/*
 * Has an empty per-tick handler, so running it changes no world state.
 */
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Systems;

public class CombatSystem : SimulationSystem
{
    public CombatSystem(int ticksPerSecond) : base(ticksPerSecond) { }

    public override void HandleEvents(World world, float dt)
    {
    }
}
