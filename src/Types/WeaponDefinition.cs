namespace Hellmets.Core.ECS.Types;

/// <summary>
/// One row of WeaponCatalog.
/// </summary>
public readonly struct WeaponDefinition
{
    public WeaponDefinition(WeaponType type, WeaponBehaviour behaviour, int cooldownTicks, byte ammoCost,
        float aiPreferredRange, float aiMaxRange, ItemType? pickupItem, byte rank)
    {
        Type = type;
        Behaviour = behaviour;
        CooldownTicks = cooldownTicks;
        AmmoCost = ammoCost;
        AiPreferredRange = aiPreferredRange;
        AiMaxRange = aiMaxRange;
        PickupItem = pickupItem;
        Rank = rank;
    }

    public WeaponType Type { get; }
    public WeaponBehaviour Behaviour { get; }

    /// <summary>
    /// Counted in simulation ticks.
    /// </summary>
    public int CooldownTicks { get; }

    public byte AmmoCost { get; }

    /// <summary>
    /// In every catalog entry the preferred range is at most the max range. Only the AI reads these
    /// two values.
    /// </summary>
    public float AiPreferredRange { get; }
    public float AiMaxRange { get; }

    // Item, das sie vergibt. None hat kein Item.
    public ItemType? PickupItem { get; }

    // Rang im Waffenwechsel: ein Aufnehmen ersetzt nur bei hoeherem Rang (WeaponCatalog.CanPickUp).
    public byte Rank { get; }
}
