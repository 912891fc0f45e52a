using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Ai;

public static class HellmetStateMachine
{
    public static void SetPath(World world, ref HellmetState hellmet, Vector2 target) => throw new NotImplementedException();
    public static void DecideTask(World world, BaseState playerBase, ref HellmetState hellmet, bool isLeader) => throw new NotImplementedException();
}
