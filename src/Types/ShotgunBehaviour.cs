/*
 * Shotgun resolved as a single hitscan. The closest hellmet on foot that can be damaged, within
 * range and inside the forward cone, takes damage reduced by distance falloff. A tracer is then
 * sized to the target, or to full range on a miss, and cut short at the first terrain it meets.
 * One hit-scan event carries the pellet count for display; pellets are not simulated one by one.
 * Recoil pushes the shooter back through the ref hellmet.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Types;

public sealed class ShotgunBehaviour : WeaponBehaviour
{
    private const float HellmetFireHeight = 1f;

    /// <summary>
    /// Step length of the terrain ray march; a smaller step catches thinner terrain but takes more
    /// samples.
    /// </summary>
    private const float TerrainSampling = 0.1f;

    public ShotgunBehaviour(byte damage, float range, float falloffStart, float falloffEnd, float coneDegrees,
        float recoil, byte pelletCount = 6)
    {
        Damage = damage;
        Range = range;
        FalloffStart = falloffStart;
        FalloffEnd = falloffEnd;
        ConeDegrees = coneDegrees;
        Recoil = recoil;
        PelletCount = pelletCount;
    }

    public byte Damage { get; }
    public float Range { get; }
    public float FalloffStart { get; }
    public float FalloffEnd { get; }
    public float ConeDegrees { get; }
    public float Recoil { get; }
    public byte PelletCount { get; }

    public override void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent)
    {
        Vector3 forward = Vector3Extensions.Forward.RotateY(hellmet._yaw);
        float cos = MathF.Cos(ConeDegrees * 0.017453292f);
        float rangeSquared = Range * Range;
        int fullDamage = world.ScaleDamage(Damage, hellmet._isSuper);

        byte targetId = 0;
        float targetDistance = float.MaxValue;

        for (int i = 0; i < world._hellmetCount; i++)
        {
            HellmetState target = world._hellmets[i];
            if (target._id == hellmet._id || target._vehicleId != 0 ||
                !world.CanDamage(hellmet._baseId, target._baseId))
                continue;

            Vector3 toTarget = target._position - hellmet._position;
            float distanceSquared = toTarget.LengthSquared();
            // Range is checked on squared values before the square root, so targets out of range
            // never cost a Sqrt.
            if (distanceSquared < 0.0001f || distanceSquared > rangeSquared)
                continue;

            float distance = MathF.Sqrt(distanceSquared);
            // Dividing by the distance normalises toTarget for the cone test.
            if (Vector3.Dot(forward, toTarget / distance) < cos)
                continue;
            if (distance >= targetDistance)
                continue;

            targetDistance = distance;
            targetId = target._id;
        }

        bool hit = targetId != 0;
        Vector3 impact = Vector3.Zero;
        if (hit)
        {
            int index = world.GetHellmetById(targetId, out HellmetState target);
            // Falloff is computed from the true distance between the two positions, not its
            // square.
            int damage = HitscanBehaviour.ApplyFalloff(fullDamage, FalloffStart, FalloffEnd, targetDistance);
            impact = target._position;

            if (target._health <= damage)
            {
                world.KillHellmet(hellmet._id, in target);
            }
            else
            {
                target._health -= (byte)damage;
                world._hellmets[index] = target;
                world.RaiseCombatAlarm(target._baseId, hellmet._baseId);
            }
        }

        // The tracer starts above the shooter and one forward step ahead of it, so its length to
        // the impact differs from the distance used for damage.
        Vector3 origin = hellmet._position + Vector3.UnitY * HellmetFireHeight + Vector3.UnitY * 0.32f
                         + forward;
        float drawLength = hit ? Vector3.Distance(origin, impact) : Range;

        // Der gezeigte Strahl endet am ersten Gelaendetreffer.
        bool surfaceHit = false;
        // Terrain only shortens the drawn tracer. Damage has already been applied above, so
        // terrain never blocks the hit.
        if (TryFindTerrainHit(world, origin, forward, drawLength, out float terrainDistance))
        {
            drawLength = terrainDistance;
            surfaceHit = true;
        }

        // _isHit is set when either a hellmet or terrain was struck; _isSurfaceHit marks that the
        // tracer stopped at terrain.
        world._hitScanEvents.Add(new HitScanEvent
        {
            _origin = origin,
            _direction = forward,
            _length = drawLength,
            _isHit = hit | surfaceHit,
            _isSurfaceHit = surfaceHit,
            _ownerId = attackEvent._playerId,
            _pelletCount = PelletCount
        });

        if (Recoil == 0.0f)
            return;

        hellmet._externalVelocity -= forward * Recoil;
    }

    /// <summary>
    /// Marches from the origin in TerrainSampling steps and reports the first sample whose map
    /// height is above the origin's height. Samples outside the map's X/Z bounds are skipped but do
    /// not end the march. A maxDistance of 8.5 tests 0, 0.1 and onward to just below 8.5, about 85
    /// samples. With no hit the distance returned is maxDistance. Step counts only equal distances
    /// along a unit direction.
    /// </summary>
    internal static bool TryFindTerrainHit(World world, Vector3 origin, Vector3 direction, float maxDistance,
        out float distance)
    {
        for (float step = 0.0f; step < maxDistance; step += TerrainSampling)
        {
            Vector3 point = origin + direction * step;
            if (point.X < 0.0f || point.X > world._width || point.Z < 0.0f || point.Z > world._height)
                continue;
            if (world.GetMapHeight(point.X, point.Z) <= origin.Y)
                continue;
            distance = step;
            return true;
        }

        distance = maxDistance;
        return false;
    }
}
