/*
 * Resolves projectile impacts each tick: each projectile up to _projectileCount is checked for
 * fuse expiry, leaving the map, a swept hit on a hellmet or vehicle, entering a house, or reaching
 * the ground. On impact a despawn event is queued, then DoDamage hurts hellmets, vehicles, towers
 * and houses within 6 units that pass the owner checks, and DoSplosion knocks back hellmets and
 * placed boxes in the same radius. Removal goes through world._despawnEvents, so the projectile
 * stays in world._projectiles for the rest of this pass, and damage always comes before knockback.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using Hellmets.Core.Networking.Types.Types;

namespace Hellmets.Core.ECS.Systems
{
    public class ProjectileSystem : SimulationSystem
    {
        public ProjectileSystem(int ticksPerSecond) : base (ticksPerSecond) { }

        public override void HandleEvents(World world, float dt)
        {
            for (var i = 0; i < world._projectileCount; i++)
            {
                var projectile = world._projectiles[i];

                switch (projectile._projectileType)
                {

                    case ProjectileType.Granade:
                    {
                        // Grenades only detonate on their fuse, 96 ticks after the tick in
                        // _predictionId, with base damage 10; they make no contact checks.
                        if (projectile._predictionId._tick + 96 < world._tick)
                        {
                            world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                            DoDamage(world, projectile._position, 10, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
                            DoSplosion(world, projectile._position);
                        }
                        break;
                    }
                    case ProjectileType.Rocket:
                    {
                        // Rockets detonate after 24 ticks, or once X leaves [0, width - 1] or Z
                        // leaves [0, height - 1], before any hit test runs.
                        if (projectile._predictionId._tick + 24 < world._tick || projectile._position.X < 0 || projectile._position.X > world._width - 1 || projectile._position.Z < 0 || projectile._position.Z > world._height - 1)
                        {
                            world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                            DoDamage(world, projectile._position, 15, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
                            DoSplosion(world, projectile._position);
                        }
                        else
                        {
                            var groundHeight = world.GetMapHeight(projectile._position.X, projectile._position.Z);

                            // Contact checks run in priority order: direct hit, then house, then
                            // ground; only a direct hit moves the blast to the hit point instead
                            // of the current position.
                            if (TryGetDirectHit(world, in projectile, dt, out var hitPosition))
                            {
                                world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                                DoDamage(world, hitPosition, 15, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
                                DoSplosion(world, hitPosition);
                            }
                            else if (world.IsInsideHouse(projectile._position, 0, out _))
                            {
                                world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                                DoDamage(world, projectile._position, 15, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
                                DoSplosion(world, projectile._position);
                            }
                            else if (projectile._position.Y <= groundHeight + 0.000001f)
                            {
                                world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
                                DoDamage(world, projectile._position, 15, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
                                DoSplosion(world, projectile._position);
                            }
                        }

                        break;
                    }
                    case ProjectileType.Mortar:
                    {
                        // Mortars have the longest fuse, 256 ticks, and use the same bounds and
                        // contact order as rockets, but every case goes through Detonate with base
                        // damage 14.
                        if (projectile._predictionId._tick + 256 < world._tick ||
                            projectile._position.X < 0 ||
                            projectile._position.X > world._width - 1 ||
                            projectile._position.Z < 0 ||
                            projectile._position.Z > world._height - 1)
                        {
                            Detonate(world, in projectile, projectile._position);
                        }
                        else if (TryGetDirectHit(world, in projectile, dt, out var hitPosition))
                        {
                            Detonate(world, in projectile, hitPosition);
                        }
                        else if (world.IsInsideHouse(projectile._position, 0, out _))
                        {
                            Detonate(world, in projectile, projectile._position);
                        }
                        else
                        {
                            var groundHeight = world.GetMapHeight(projectile._position.X, projectile._position.Z);

                            if (projectile._position.Y <= groundHeight + 0.000001f)
                            {
                                Detonate(world, in projectile, projectile._position);
                            }
                        }

                        break;
                    }
                    default:
                    {
                        // A projectile type without a case stops the whole pass with an exception.
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        /// <summary>
        /// Shared detonation: queues the despawn, applies 14 base damage at the given point, then
        /// applies knockback there.
        /// </summary>
        private void Detonate(World world, in ProjectileState projectile, Vector3 position)
        {
            world._despawnEvents.Add(new ProjectileDespawnEvent(projectile._id));
            DoDamage(world, position, 14, projectile._ownerId, projectile._ownerIsSuper, projectile._fromTower);
            DoSplosion(world, position);
        }

        /// <summary>
        /// Sweeps the segment the projectile covered this tick, from position - velocity * dt to
        /// its current position, and reports the nearest hellmet or vehicle it crosses.
        /// closestDistance starts at the step length and shrinks with each hit, so later tests only
        /// accept closer hits. Example: velocity (0, 0, 30) and dt 0.05 give a step of 1.5; a hit
        /// 0.9 along it puts hitPosition 0.6 behind the current position.
        /// </summary>
        private static bool TryGetDirectHit(World world, in ProjectileState projectile, float dt,
            out Vector3 hitPosition)
        {
            hitPosition = projectile._position;
            var step = projectile._linearVelocity * dt;
            var stepLength = step.Length();

            // A projectile that does not move has no segment to sweep and cannot score a direct
            // hit.
            if (stepLength <= 0.000001f)
            {
                return false;
            }

            var direction = step / stepLength;
            var startPosition = projectile._position - step;
            var closestDistance = stepLength;
            var foundHit = false;

            for (var hellmetIndex = 0; hellmetIndex < world._hellmetCount; hellmetIndex++)
            {
                var hellmet = world._hellmets[hellmetIndex];

                // Hellmets in vehicles are skipped here; the vehicle loop below tests the vehicle
                // instead.
                if (world.AreAllied(hellmet._baseId, projectile._ownerId) || hellmet._vehicleId != 0)
                {
                    continue;
                }

                // The capsule axis runs from 0.5 to 1.5 above the feet with radius 0.5, so it
                // spans heights 0 to 2.
                var capsuleA = hellmet._position + Vector3.UnitY * 0.5f;
                var capsuleB = hellmet._position + Vector3.UnitY * 1.5f;

                if (!Physics.RayCapsule(startPosition, direction, capsuleA, capsuleB, 0.5f, closestDistance,
                        out var hitDistance))
                {
                    continue;
                }

                closestDistance = hitDistance;
                foundHit = true;
            }

            // Vehicles are tested without an alliance check, using only the bottom rotation.
            for (var vehicleIndex = 0; vehicleIndex < world._vehicleCount; vehicleIndex++)
            {
                var vehicle = world._vehicles[vehicleIndex];

                if (!Physics.RayVehicle(startPosition, direction, vehicle._position, vehicle._rotationBottom,
                        closestDistance, out var hitDistance))
                {
                    continue;
                }

                closestDistance = hitDistance;
                foundHit = true;
            }

            if (!foundHit)
            {
                return false;
            }

            hitPosition = startPosition + direction * closestDistance;
            return true;
        }

        /// <summary>
        /// Applies radial damage: the base is scaled by ScaleDamage, full at the centre and falling
        /// linearly to half at 6 units, nothing at 6 or beyond. MathF.Round rounds halves to even,
        /// e.g. 15 at distance 3 gives 15 * 0.75 = 11.25, rounded to 11, and 10 at distance 3 gives
        /// 7.5, rounded to 8. Hellmets, vehicles and towers change through refs into the world
        /// arrays; houses go through DamageHouse.
        /// </summary>
        private void DoDamage(World world, Vector3 position, int damage, byte ownerId, bool ownerIsSuper, bool fromTower)
        {
            damage = world.ScaleDamage(damage, ownerIsSuper);

            for (var i = 0; i < world._hellmetCount; i++)
            {
                ref var hellmet = ref world._hellmets[i];

                if (hellmet._vehicleId != 0 || !world.CanDamage(ownerId, hellmet._baseId))
                {
                    continue;
                }

                var distance = hellmet._position.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = 1 - 0.5f * (distance / 6f);
                var damageTaken = (byte)MathF.Round(damage * factor);

                if (damageTaken <= 0)
                {
                    continue;
                }

                // Damage at or above the remaining health sets it to 0 and reports the kill; the
                // last argument is false for tower shots, which also raise no combat alarm.
                if (hellmet._health <= damageTaken)
                {
                    hellmet._health = 0;

                    world.KillHellmetByOwnerId(ownerId, in hellmet, !fromTower);
                }
                else
                {
                    hellmet._health -= damageTaken;

                    if (!fromTower)
                    {
                        world.RaiseCombatAlarm(hellmet._baseId, ownerId);
                    }
                }
            }

            for (var i = 0; i < world._vehicleCount; i++)
            {
                ref var vehicle = ref world._vehicles[i];

                // An empty vehicle, or one whose driver id finds no hellmet, is always damageable;
                // only a driver who is found and cannot be damaged protects it.
                if (vehicle._hellmetId != 0 && world.GetHellmetById(vehicle._hellmetId, out var hellmet) != -1 && !world.CanDamage(ownerId, hellmet._baseId))
                {
                    continue;
                }

                var distance = vehicle._position.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = 1 - 0.5f * (distance / 6f);
                var damageTaken = (short)MathF.Round(damage * factor);

                if (damageTaken <= 0)
                {
                    continue;
                }

                vehicle._health -= damageTaken;

                // The despawn is only queued here; the vehicle stays in the array until the
                // despawn events are processed.
                if (vehicle._health <= 0)
                {
                    world._despawnEvents.Add(new VehicleDespawnEvent(vehicle._id));
                }
            }

            for (var i = 0; i < world._towerCount; i++)
            {
                ref var tower = ref world._towers[i];

                if (world.AreAllied(ownerId, tower._ownerId))
                {
                    continue;
                }

                var distance = tower._position.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = 1 - 0.5f * (distance / 6f);
                var damageTaken = (short)MathF.Round(damage * factor);

                if (damageTaken <= 0)
                {
                    continue;
                }

                tower._health -= damageTaken;

                if (tower._health <= 0)
                {
                    world._despawnEvents.Add(new TowerDespawnEvent(tower._id));
                }
            }

            for (var i = 0; i < world._baseCount; i++)
            {
                if (!world.TryGetHouseBounds(i, out var boundsMin, out var boundsMax) || !world.CanDamage(ownerId, world._bases[i]._id))
                {
                    continue;
                }

                // Clamps the blast point into the house bounds to get the nearest point of the
                // house; a blast inside the house has distance 0 and deals full damage.
                var clampedPosition = new Vector3(
                    MathF.Max(boundsMin.X, MathF.Min(position.X, boundsMax.X)),
                    MathF.Max(boundsMin.Y, MathF.Min(position.Y, boundsMax.Y)),
                    MathF.Max(boundsMin.Z, MathF.Min(position.Z, boundsMax.Z)));
                var distance = clampedPosition.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = 1 - 0.5f * (distance / 6f);
                var damageTaken = (int)MathF.Round(damage * factor);

                world.DamageHouse(world._bases[i]._id, damageTaken);
            }
        }

        /// <summary>
        /// Applies knockback within 6 units, with a factor falling linearly from 1 at the centre to
        /// 0 at the edge. The push is horizontal, away from the centre, plus an upward kick; a
        /// target directly above or below gets only the upward part. Example: at distance 4.5 the
        /// factor is 0.25, so a hellmet gains 12.5 horizontal and 3.75 upward.
        /// </summary>
        private void DoSplosion(World world, Vector3 position)
        {
            for (var i = 0; i < world._hellmetCount; i++)
            {
                ref var hellmet = ref world._hellmets[i];

                // Hellmets in vehicles are not pushed; there is no alliance check, so allies are
                // pushed too.
                if (hellmet._vehicleId != 0)
                {
                    continue;
                }

                var distance = hellmet._position.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = (6f - distance) / 6f;
                var offset = hellmet._position - position;
                offset.Y = 0;
                var offsetLength = offset.Length();
                var direction = offsetLength > 0.000001f ? offset / offsetLength : Vector3.Zero;

                hellmet._externalVelocity += direction * factor * 50;
                hellmet._linearVelocity += Vector3Extensions.Up * factor * 15;
            }

            for (var i = 0; i < world._boxCount; i++)
            {
                ref var box = ref world._boxes[i];

                // Only Unfinished or Single boxes react; carried (Free) boxes are unaffected.
                if (box._boxBuildType != BoxBuildType.Unfinished && box._boxBuildType != BoxBuildType.Single)
                {
                    continue;
                }

                var distance = box._position.GetDistance(position);

                if (distance >= 6f)
                {
                    continue;
                }

                var factor = (6f - distance) / 6f;
                var offset = box._position - position;
                offset.Y = 0;
                var offsetLength = offset.Length();
                var direction = offsetLength > 0.000001f ? offset / offsetLength : Vector3.Zero;

                box._externalVelocity += direction * factor * 45;
                box._linearVelocity += Vector3Extensions.Up * factor * 10;

                // A pushed box leaves its base, so the base releases it before _baseId is cleared.
                if (box._baseId != 0)
                {
                    var baseState = world._bases[box._baseId - 1];
                    baseState.RemoveBox(box._id);
                }

                box._baseId = 0;
            }
        }
    }
}
