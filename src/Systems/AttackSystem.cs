/*
 * Turns each queued attack event into a shot for this tick. For every event it looks up the
 * hellmet, skips it if crushed, and queues a box throw if it is carrying. It then fires either the
 * hellmet's own weapon, with cooldown, ammo cost and fire gate taken from WeaponCatalog, or the
 * tank it rides as a hitscan. _lastAttackAtTick on the hellmet is the cooldown clock for both
 * paths, and the changed copy is written back into world._hellmets.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Systems;

public class AttackSystem : SimulationSystem
{
    /// <summary>Ticks between two tank shots.</summary>
    private const int TankCooldownTicks = 6;

    /// <summary>Barrel height above the tank position.</summary>
    private const float TankFireHeight = 1.5f;

    public AttackSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (var i = 0; i < world._attackEvents.Count; i++)
        {
            var attackEvent = world._attackEvents[i];
            var entityIndex = world.GetHellmetById(attackEvent._hellmetId, out var hellmet);
            if (entityIndex == -1) continue;

            // A crushed hellmet cannot fire.
            if (hellmet._isCrushed) continue;

            // Firing while carrying a box throws the box.
            if (hellmet._carryingBoxId != 0)
                world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = attackEvent._hellmetId, _throw = true });

            if (hellmet._vehicleId == 0)
            {
                HandleHellmetAttack(world, ref hellmet, entityIndex, attackEvent);
            }
            else
            {
                HandleVehicleAttack(world, ref hellmet, attackEvent);
            }

            // The hellmet is a copy, so this store keeps the new _lastAttackAtTick for tank shots;
            // without it the tank cooldown check would pass on every event.
            world._hellmets[entityIndex] = hellmet;
        }
    }

    private static void HandleHellmetAttack(World world, ref HellmetState hellmet, int index, AttackEvent attackEvent)
    {
        // Cooldown, ammo cost and fire gate all come from the weapon definition.
        var definition = WeaponCatalog.Get(hellmet._weaponType);
        // A shot is allowed once the tick reaches last shot plus cooldown: a last shot at tick 100
        // with 6 cooldown ticks fires again at 106, not at 105.
        if (hellmet._lastAttackAtTick + definition.CooldownTicks > world._tick) return;
        if (hellmet._ammo < definition.AmmoCost) return;
        if (!definition.Behaviour.CanFire(world)) return;

        // Every gate is checked before anything changes, so a refused shot costs neither ammo nor
        // cooldown.
        hellmet._lastAttackAtTick = world._tick;
        hellmet._ammo -= definition.AmmoCost;
        definition.Behaviour.Shoot(world, ref hellmet, attackEvent);

        world._hellmets[index] = hellmet;
    }

    private static void HandleVehicleAttack(World world, ref HellmetState hellmet, AttackEvent attackEvent)
    {
        if (world.GetVehicleById(hellmet._vehicleId, out var vehicle) == -1) return;

        if (vehicle._type == VehicleType.BoxTank)
        {
            if (hellmet._lastAttackAtTick + TankCooldownTicks > world._tick) return;
            hellmet._lastAttackAtTick = world._tick;

            // Hull and turret yaw, both in degrees, are added and then converted to radians. Sin
            // feeds X and cos feeds Z, so 0° fires along +Z and 90° along +X.
            var barrelAngle = (vehicle._rotationBottom + vehicle._rotationTop.X) * (MathF.PI / 180);
            var barrelDirection = new Vector3(MathF.Sin(barrelAngle), 0f, MathF.Cos(barrelAngle));

            HitscanBehaviour.Resolve(world,
                hellmet._id, hellmet._vehicleId,
                vehicle._position + Vector3.UnitY * TankFireHeight + barrelDirection * 1.4f,
                barrelDirection,
                10f, world.ScaleDamage(3, hellmet._isSuper), attackEvent._playerId);
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
    }
}
