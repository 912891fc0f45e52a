/*
 * Turret logic: once its 128-tick cooldown has passed, each tower picks the nearest non-allied
 * target in sight within 7 horizontal units and queues a rocket toward it at speed 30. Targets are
 * hellmets on foot and vehicles with a driver. The tower is edited through a ref, so _lastFireTick
 * persists in world._towers.
 */
using System.Numerics;
using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Systems
{
    public class TowerSystem : SimulationSystem
    {
        public TowerSystem(int ticksPerSecond) : base(ticksPerSecond)
        {
        }

        public override void HandleEvents(World world, float dt)
        {
            for (var i = 0; i < world._towerCount; i++)
            {
                ref var tower = ref world._towers[i];

                // Conditions short-circuit, so the target search runs only off cooldown; firing
                // also needs at least two free projectile slots.
                if (tower._lastFireTick + 128 > world._tick ||
                    !TryFindTarget(world, in tower, out var targetPosition) ||
                    world._projectileCount >= world._projectiles.Length - 1)
                {
                    continue;
                }

                // Rockets start 4.5 above the tower position; a target at that exact point gives
                // no direction and is skipped.
                var towerPosition = tower._position + Vector3.UnitY * 4.5f;
                var direction = targetPosition - towerPosition;

                if (direction.LengthSquared() < 0.000001f)
                {
                    continue;
                }

                var velocity = Vector3.Normalize(direction) * 30f;

                world._spawnEvents.Add(new ProjectileSpawnEvent(towerPosition, velocity, ProjectileType.Rocket, tower._ownerId, false, true));
                tower._lastFireTick = world._tick;
            }
        }

        /// <summary>
        /// Distances are measured in XZ only and start at 7² = 49, so a target counts only within 7
        /// units horizontally, and each accepted target lowers that bound. Ties keep the earlier
        /// candidate, and hellmets are scanned before vehicles; the aim point is 1 above the
        /// target.
        /// </summary>
        private static bool TryFindTarget(World world, in TowerState tower, out Vector3 targetPosition)
        {
            targetPosition = Vector3.Zero;
            var closestDistanceSquared = 7f * 7f;
            var found = false;
            var towerPositionXz = new Vector2(tower._position.X, tower._position.Z);

            for (var i = 0; i < world._hellmetCount; i++)
            {
                var hellmet = world._hellmets[i];

                if (world.AreAllied(hellmet._baseId, tower._ownerId) || hellmet._vehicleId != 0)
                {
                    continue;
                }

                var hellmetPositionXz = new Vector2(hellmet._position.X, hellmet._position.Z);
                var distanceSquared = Vector2.DistanceSquared(towerPositionXz, hellmetPositionXz);

                // Line of sight is tested only for candidates nearer than the current best.
                if (distanceSquared >= closestDistanceSquared ||
                    !AiStates.HasLineOfSight(world, tower._position, hellmetPositionXz))
                {
                    continue;
                }

                closestDistanceSquared = distanceSquared;
                targetPosition = hellmet._position + Vector3.UnitY * 1f;
                found = true;
            }

            for (var i = 0; i < world._vehicleCount; i++)
            {
                var vehicle = world._vehicles[i];

                // Vehicles that are empty, or whose driver is not found or is allied, are ignored.
                if (vehicle._hellmetId == 0 || world.GetHellmetById(vehicle._hellmetId, out var hellmet) == -1 || world.AreAllied(hellmet._baseId, tower._ownerId))
                {
                    continue;
                }

                var vehiclePositionXz = new Vector2(vehicle._position.X, vehicle._position.Z);
                var distanceSquared = Vector2.DistanceSquared(towerPositionXz, vehiclePositionXz);

                if (distanceSquared >= closestDistanceSquared ||
                    !AiStates.HasLineOfSight(world, tower._position, vehiclePositionXz))
                {
                    continue;
                }

                closestDistanceSquared = distanceSquared;
                targetPosition = vehicle._position + Vector3.UnitY * 1f;
                found = true;
            }

            return found;
        }
    }
}
