namespace Hellmets.Core.ECS.Types;

/// <summary>
/// What smashing a box of one build type gives. Only the members of its Kind are set.
/// </summary>
public readonly struct BoxReward
{
    private BoxReward(BoxRewardKind kind, ItemType item = default, ItemType alternateItem = default,
        ItemType fallbackItem = default, bool isSuperHellmet = false, VehicleType vehicle = default)
    {
        Kind = kind;
        Item = item;
        AlternateItem = alternateItem;
        FallbackItem = fallbackItem;
        IsSuperHellmet = isSuperHellmet;
        Vehicle = vehicle;
    }

    public BoxRewardKind Kind { get; }
    public ItemType Item { get; }
    public ItemType AlternateItem { get; }
    /// <summary>
    /// Dropped instead of a hellmet when the squad is full.
    /// </summary>
    public ItemType FallbackItem { get; }
    public bool IsSuperHellmet { get; }
    public VehicleType Vehicle { get; }

    public static BoxReward OfItem(ItemType item) => new(BoxRewardKind.Item, item);

    public static BoxReward OfAlternatingItems(ItemType item, ItemType alternateItem)
        => new(BoxRewardKind.AlternatingItem, item, alternateItem);

    public static BoxReward OfHellmet(bool isSuperHellmet, ItemType fallbackItem)
        => new(BoxRewardKind.Hellmet, fallbackItem: fallbackItem, isSuperHellmet: isSuperHellmet);

    public static BoxReward OfVehicle(VehicleType vehicle) => new(BoxRewardKind.Vehicle, vehicle: vehicle);
}
