using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.Utils;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Types;

/// <summary>
/// One ray: the nearest damageable hellmet on foot, vehicle, enemy tower or house it reaches within
/// Range takes the damage. Terrain only shortens the drawn beam, as for the shotgun.
/// </summary>
public sealed class HitscanBehaviour : WeaponBehaviour
{
    /// <summary>
    /// The muzzle height above the shooter's feet, the same as ShotgunBehaviour's beam origin.
    /// </summary>
    private const float MuzzleHeight = 1.32f;

    /// <summary>
    /// A hellmet is hit as a capsule from 0.5 to 1.5 above its feet with radius 0.5, so 0 to 2 in
    /// all, as projectiles hit it.
    /// </summary>
    private const float HellmetRadius = 0.5f;

    /// <summary>
    /// A tower blocks up to 3 above its base with radius 1.5, as CheckColliders treats it.
    /// </summary>
    private const float TowerHeight = 3f;
    private const float TowerRadius = 1.5f;

    /// <summary>
    /// What the nearest hit of a shot so far is; a nearer hit of any kind replaces it.
    /// </summary>
    private enum HitKind : byte { None, Hellmet, Vehicle, Tower, House }

    public HitscanBehaviour(byte damage, float range, float falloffStart, float falloffEnd)
    {
        Damage = damage;
        Range = range;
        FalloffStart = falloffStart;
        FalloffEnd = falloffEnd;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float FalloffStart { get; }
    public float FalloffEnd { get; }

    public override void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent)
    {
        Vector3 forward = Vector3Extensions.Forward.RotateY(hellmet._yaw);
        // One unit ahead of the shooter, as ShotgunBehaviour aims.
        Vector3 origin = hellmet._position + Vector3.UnitY * MuzzleHeight + forward;
        Fire(world, hellmet._id, 0, origin, forward, Range, world.ScaleDamage(Damage, hellmet._isSuper),
            FalloffStart, FalloffEnd, attackEvent._playerId);
    }

    /// <summary>
    /// Full damage up to falloffStart, then linearly down to half at falloffEnd and beyond, as blast
    /// damage falls off in ProjectileSystem. Full damage everywhere when falloffEnd is not past
    /// falloffStart.
    /// </summary>
    public static int ApplyFalloff(int fullDamage, float falloffStart, float falloffEnd, float distance)
    {
        if (falloffEnd <= falloffStart || distance <= falloffStart)
            return fullDamage;

        var past = Math.Min(1f, (distance - falloffStart) / (falloffEnd - falloffStart));
        return (int)MathF.Round(fullDamage * (1f - 0.5f * past));
    }

    /// <summary>
    /// A shot from a given origin, for the tank gun: the shooter and its own vehicle are never hit.
    /// </summary>
    public static void Resolve(World world, byte shooterHellmetId, byte sourceVehicleId, Vector3 origin,
        Vector3 direction, float range, int damage, byte ownerId)
    {
        Fire(world, shooterHellmetId, sourceVehicleId, origin, direction, range, damage, 0f, 0f, ownerId);
    }

    private static void Fire(World world, byte shooterHellmetId, byte sourceVehicleId, Vector3 origin,
        Vector3 direction, float range, int damage, float falloffStart, float falloffEnd, byte ownerId)
    {
        var hitKind = HitKind.None;
        // The hellmet's or vehicle's id, or the tower's or base's index.
        int hitId = 0;
        float nearest = range;

        for (int i = 0; i < world._hellmetCount; i++)
        {
            HellmetState target = world._hellmets[i];
            // Riders are hit through their vehicle.
            if (target._id == shooterHellmetId || target._vehicleId != 0 || !world.CanDamage(ownerId, target._baseId))
                continue;
            if (!Physics.RayCapsule(origin, direction, target._position + Vector3.UnitY * 0.5f,
                    target._position + Vector3.UnitY * 1.5f, HellmetRadius, nearest, out float distance))
                continue;

            nearest = distance;
            hitKind = HitKind.Hellmet;
            hitId = target._id;
        }

        for (int i = 0; i < world._vehicleCount; i++)
        {
            VehicleState vehicle = world._vehicles[i];
            // As for blasts, an empty vehicle can always be hit, a driven one only by its rider's
            // enemies.
            if (vehicle._id == sourceVehicleId ||
                vehicle._hellmetId != 0 && world.GetHellmetById(vehicle._hellmetId, out HellmetState rider) != -1 &&
                !world.CanDamage(ownerId, rider._baseId))
                continue;
            if (!Physics.RayVehicle(origin, direction, vehicle._position, vehicle._rotationBottom, nearest,
                    out float distance))
                continue;

            nearest = distance;
            hitKind = HitKind.Vehicle;
            hitId = vehicle._id;
        }

        // Structures take the same rules as blasts: towers on the owner's side are never hit, and
        // a house only where CanDamage allows.

        for (int i = 0; i < world._towerCount; i++)
        {
            Vector3 tower = world._towers[i]._position;
            if (world.AreAllied(ownerId, world._towers[i]._ownerId) ||
                !Physics.RayCapsule(origin, direction, tower, tower + Vector3.UnitY * TowerHeight, TowerRadius, nearest,
                    out float distance))
                continue;
            // The capsule's rounded ends reach past the tower's foot and top.
            float height = origin.Y + direction.Y * distance - tower.Y;
            if (height < 0f || height > TowerHeight)
                continue;

            nearest = distance;
            hitKind = HitKind.Tower;
            hitId = i;
        }

        for (int i = 0; i < world._baseCount; i++)
        {
            if (!world.TryGetHouseBounds(i, out Vector3 min, out Vector3 max) ||
                !world.CanDamage(ownerId, world._bases[i]._id) ||
                !Physics.RayAABB(origin, direction, min, max, nearest, out float distance))
                continue;

            nearest = distance;
            hitKind = HitKind.House;
            hitId = i;
        }

        bool hit = hitKind != HitKind.None;
        int dealt = ApplyFalloff(damage, falloffStart, falloffEnd, nearest);
        if (hitKind == HitKind.Hellmet)
            DamageHellmet(world, shooterHellmetId, (byte)hitId, dealt, ownerId);
        else if (hitKind == HitKind.Vehicle)
            DamageVehicle(world, (byte)hitId, dealt);
        else if (hitKind == HitKind.Tower)
            DamageTower(world, hitId, dealt);
        else if (hitKind == HitKind.House)
            world.DamageHouse(world._bases[hitId]._id, dealt);

        float drawLength = hit ? nearest : range;
        bool surfaceHit = ShotgunBehaviour.TryFindTerrainHit(world, origin, direction, drawLength, out float terrainDistance);
        if (surfaceHit)
            drawLength = terrainDistance;

        world._hitScanEvents.Add(new HitScanEvent
        {
            _origin = origin,
            _direction = direction,
            _length = drawLength,
            _isHit = hit | surfaceHit,
            _isSurfaceHit = surfaceHit,
            _ownerId = ownerId,
            _pelletCount = 1,
            _sourceVehicleId = sourceVehicleId
        });
    }

    private static void DamageHellmet(World world, byte shooterHellmetId, byte targetId, int damage, byte ownerId)
    {
        int index = world.GetHellmetById(targetId, out HellmetState target);
        // Damage equal to health kills, so the byte cast below only sees damage under health.
        if (target._health <= damage)
        {
            world.KillHellmet(shooterHellmetId, in target);
            return;
        }

        target._health -= (byte)damage;
        world._hellmets[index] = target;
        world.RaiseCombatAlarm(target._baseId, ownerId);
    }

    private static void DamageTower(World world, int index, int damage)
    {
        ref TowerState tower = ref world._towers[index];
        tower._health -= (short)damage;
        if (tower._health <= 0)
            world._despawnEvents.Add(new TowerDespawnEvent(tower._id));
    }

    private static void DamageVehicle(World world, byte vehicleId, int damage)
    {
        int index = world.GetVehicleById(vehicleId, out VehicleState vehicle);
        vehicle._health -= (short)damage;
        world._vehicles[index] = vehicle;
        if (vehicle._health <= 0)
            world._despawnEvents.Add(new VehicleDespawnEvent(vehicle._id));
    }
}
