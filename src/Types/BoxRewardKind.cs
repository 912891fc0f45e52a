namespace Hellmets.Core.ECS.Types;

public enum BoxRewardKind : byte
{
    Item,
    /// <summary>Item on an even tick, AlternateItem on an odd one.</summary>
    AlternatingItem,
    Hellmet,
    Vehicle
}
