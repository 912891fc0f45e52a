/*
 * Fires by queuing a projectile spawn event instead of resolving a hit here. The muzzle is offset
 * forward and up from the hellmet. The launch velocity is the up/forward pair rotated by the
 * hellmet's yaw. A nonzero recoil pushes the shooter backward through its external velocity.
 */
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Extensions;

namespace Hellmets.Core.ECS.Types;

public sealed class ProjectileBehaviour : WeaponBehaviour
{
    public ProjectileBehaviour(ProjectileType projectile, float muzzleUpVelocity, float muzzleForwardVelocity,
        float recoil)
    {
        Projectile = projectile;
        MuzzleUpVelocity = muzzleUpVelocity;
        MuzzleForwardVelocity = muzzleForwardVelocity;
        Recoil = recoil;
    }

    public ProjectileType Projectile { get; }

    public float MuzzleUpVelocity { get; }
    public float MuzzleForwardVelocity { get; }
    public float Recoil { get; }

    public override bool CanFire(World world)
    {
        // Refuses to fire once the count reaches Length - 1, for example 63 live projectiles in a
        // 64-slot array.
        return world._projectileCount < world._projectiles.Length - 1;
    }

    public override void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent)
    {
        Vector3 muzzle = hellmet._position
                         + Vector3Extensions.Forward.RotateY(hellmet._yaw)
                         + Vector3Extensions.Up;
        Vector3 velocity = new Vector3(0.0f, MuzzleUpVelocity, MuzzleForwardVelocity).RotateY(hellmet._yaw);
        world._spawnEvents.Add(new ProjectileSpawnEvent(muzzle, velocity, Projectile, attackEvent._playerId,
            hellmet._isSuper, false));

        if (Recoil == 0.0f)
            return;

        // Applied through the ref parameter, so the caller's hellmet copy carries the push.
        hellmet._externalVelocity -= Vector3Extensions.Forward.RotateY(hellmet._yaw) * Recoil;
    }
}
