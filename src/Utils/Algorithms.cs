using System;
using System.Numerics;
using Hellmets.Core.ECS.MathTypes;

namespace Hellmets.Core.ECS.Utils;

/// <summary>
/// Grid and hashing helpers. Server and predicting clients must get the same results, so nothing
/// here is random.
/// </summary>
public static class Algorithms
{
    /// <summary>
    /// Gravity the simulation applies to a rising and to a falling body (Simulation.ApplyGravity).
    /// </summary>
    private const float RisingGravity = 25f;
    private const float FallingGravity = 40f;

    /// <summary>
    /// Upward launch speed of a rebouncing box: it must be above zero, since a box with no upward
    /// speed on the ground counts as grounded and would not fly.
    /// </summary>
    private const float RebounceUpVelocity = 8f;

    /// <summary>
    /// A 32-bit integer mixer: every input bit flips about half the output bits, so callers can
    /// use Hash(x) / uint.MaxValue as a value in [0, 1].
    /// </summary>
    public static uint Hash(uint value)
    {
        value ^= value >> 16;
        value *= 0x85EBCA6Bu;
        value ^= value >> 13;
        value *= 0xC2B2AE35u;
        value ^= value >> 16;
        return value;
    }

    /// <summary>
    /// The cell holding the point, e.g. (3.7, y, -0.2) is cell (3, -1).
    /// </summary>
    public static SByteVector2 ConvertPositionToGrid(this Vector3 position)
    {
        return new SByteVector2((sbyte)MathF.Floor(position.X), (sbyte)MathF.Floor(position.Z));
    }

    /// <summary>
    /// Moves X and Z to the centre of the point's cell; Y is kept.
    /// </summary>
    public static Vector3 SnapToGrid(this Vector3 position)
    {
        return new Vector3(MathF.Floor(position.X) + 0.5f, position.Y, MathF.Floor(position.Z) + 0.5f);
    }

    /// <summary>
    /// Seed for picking a box cell: the same cell and tick always give the same seed.
    /// </summary>
    public static uint ComputeBoxSeed(int x, int y, int tick)
    {
        return Hash((uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)tick * 83492791u);
    }

    /// <summary>
    /// The launch velocity that carries a box from its position onto the centre of the target cell,
    /// landing back at the height it starts from: up at RebounceUpVelocity, and across at the speed
    /// that covers the distance in the rise and fall time.
    /// </summary>
    public static Vector3 CalculateLinearVelocityToGrid(SByteVector2 target, Vector3 position)
    {
        var riseTime = RebounceUpVelocity / RisingGravity;
        var peak = RebounceUpVelocity * RebounceUpVelocity / (2f * RisingGravity);
        var fallTime = MathF.Sqrt(2f * peak / FallingGravity);
        var flightTime = riseTime + fallTime;

        var deltaX = target._x + 0.5f - position.X;
        var deltaZ = target._y + 0.5f - position.Z;
        return new Vector3(deltaX / flightTime, RebounceUpVelocity, deltaZ / flightTime);
    }
}
