/*
 * On the last tick of each second, queues one falling box near each base's spawner point, provided
 * the box array has room for all of them.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.MathTypes;

namespace Hellmets.Core.ECS.Systems
{
    public class SpawnSystem : SimulationSystem
    {
        public SpawnSystem(int ticksPerSecond) : base (ticksPerSecond) { }

        public override void HandleEvents(World world, float dt)
        {
            // With n = min(spawners, bases), the check means boxCount + n ≤ _boxes.Length, e.g.
            // 100 slots, 4 spawners and 3 bases spawn only while at most 97 boxes exist; at 32
            // ticks per second it fires on ticks 31, 63, 95.
            if (world._tick % TicksPerSecond == TicksPerSecond - 1 && world._boxCount < world._boxes.Length - Math.Min(world._boxSpawner.Length, world._baseCount) + 1)
            {
                for (var i = 0; i < world._boxSpawner.Length && i < world._baseCount; i++)
                {
                    var spawnerPoint = world._boxSpawner[i];
                    var spawnerGridPoint = new SByteVector2((sbyte)spawnerPoint.X, (sbyte)spawnerPoint.Y);
                    var spawnGridPoint = world.GetRandomBoxSpace(spawnerGridPoint, 3);
                    // The box spawns at height 10, centred in the chosen cell.
                    var spawnPosition = new Vector3(spawnGridPoint._x, 10, spawnGridPoint._y) + new Vector3(0.5f, 0, 0.5f);

                    world._spawnEvents.Add(new BoxSpawnEvent(spawnPosition));
                }
            }
        }
    }
}
