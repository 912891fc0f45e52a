using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;

namespace Hellmets.Core.ECS.Types;

public sealed class HitscanBehaviour : WeaponBehaviour
{
    public HitscanBehaviour(byte damage, float range, float falloffStart, float falloffEnd) { }
    public override void Shoot(World world, ref HellmetState hellmet, AttackEvent attackEvent) => throw new NotImplementedException();
    public static int ApplyFalloff(int fullDamage, float falloffStart, float falloffEnd, float distance) => throw new NotImplementedException();
    public static void Resolve(World world, byte shooterHellmetId, byte sourceVehicleId, Vector3 origin, Vector3 direction, float range, int damage, byte ownerId) => throw new NotImplementedException();
}
