/*
 * Base for weapons: Shoot resolves one attack against the world and may change the shooter through
 * the ref, and CanFire defaults to true.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;

namespace Hellmets.Core.ECS.Types;

public abstract class WeaponBehaviour
{
    public abstract void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent);

    public virtual bool CanFire(World world)
    {
        return true;
    }
}
