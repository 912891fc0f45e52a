namespace Hellmets.Core.ECS.Types;

/// <summary>
/// The shape of a box build, and a base's build order. WeaponSet.GetReward indexes its rewards by
/// this value, so Free..FullBox keep this order; a box carries it in 3 bits on the wire.
/// </summary>
public enum BoxBuildType : byte
{
    Free = 0,
    /// <summary>A loose box, the same as Free.</summary>
    Unfinished = Free,
    /// <summary>A loose box, the same as Free.</summary>
    None = Free,
    Single = 1,
    DoubleFloor = 2,
    DoubleStanding = 3,
    QuadFloor = 4,
    QuadStanding = 5,
    FullBox = 6,
    /// <summary>Past every shape: the build order of an Intent that sends none.</summary>
    N = 7
}
