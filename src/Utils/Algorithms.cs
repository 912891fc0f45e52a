using System;
using System.Numerics;
using Hellmets.Core.ECS.MathTypes;

namespace Hellmets.Core.ECS.Utils;

public static class Algorithms
{
    public static uint Hash(uint value) => throw new NotImplementedException();
    public static SByteVector2 ConvertPositionToGrid(this Vector3 position) => throw new NotImplementedException();
    public static Vector3 SnapToGrid(this Vector3 position) => throw new NotImplementedException();
    public static uint ComputeBoxSeed(int x, int y, int tick) => throw new NotImplementedException();
    public static Vector3 CalculateLinearVelocityToGrid(SByteVector2 target, Vector3 position) => throw new NotImplementedException();
}
