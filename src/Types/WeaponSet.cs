/*
 * Named weapon set that maps each box build type to the reward it grants. Rewards are looked up by
 * position, so the array must follow the order of the BoxBuildType values.
 */
using System;

namespace Hellmets.Core.ECS.Types;

public sealed class WeaponSet
{
    private readonly BoxReward[] _rewards;

    internal WeaponSet(WeaponSetId id, string displayName, BoxReward[] rewards)
    {
        Id = id;
        DisplayName = displayName;
        _rewards = rewards;
    }

    public WeaponSetId Id { get; }
    public string DisplayName { get; }

    public BoxReward GetReward(BoxBuildType buildType)
    {
        // Only indexes past the end of the array throw; the array is kept as passed, not copied.
        int index = (byte)buildType;
        if (index >= _rewards.Length)
            throw new ArgumentOutOfRangeException(nameof(buildType), buildType,
                $"Das Set '{DisplayName}' hat fuer diese Bauform keinen Eintrag.");
        return _rewards[index];
    }
}
