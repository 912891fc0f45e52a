/*
 * Builds a table of weapon definitions once, at type initialisation, indexed by the byte value of
 * WeaponType, and serves lookups by weapon type or by pickup item. The static constructor sizes
 * the table to the highest enum value and rejects any value above 15. It fills the entries through
 * Add and then throws if any enum member lacks one. A missing or unencodable weapon therefore
 * surfaces as a type initialisation failure the first time the class is used.
 */
using System;
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Types;

public static class WeaponCatalog
{
    public const int MaxEncodableWeaponValue = 15;

    /// <summary>
    /// Slots for values that no weapon uses keep a default definition.
    /// </summary>
    private static readonly WeaponDefinition[] s_definitions;

    /// <summary>
    /// Records which slots Add has set, since a default definition cannot be told apart from a real
    /// one.
    /// </summary>
    private static readonly bool[] s_filled;

    static WeaponCatalog()
    {
        WeaponType[] addedWeapons = (WeaponType[])Enum.GetValues(typeof(WeaponType));
        int highest = 0;

        for (int i = 0; i < addedWeapons.Length; i++)
        {
            // Cast to byte, matching the indexing used by Add and Get.
            int value = (byte)addedWeapons[i];
            if (value > highest)
                highest = value;
        }

        if (highest > MaxEncodableWeaponValue)
            throw new InvalidOperationException(
                $"WeaponType hat den Wert {highest}, der Schnappschuss traegt aber nur bis " +
                $"{MaxEncodableWeaponValue}. Entweder die Bitbreite in NetworkExtensions " +
                $"erweitern (und die Waffe dort in ein eigenes Byte legen) oder die Waffe streichen -- " +
                $"sonst kommt sie beim Gegenueber als None an.");

        // For example, a highest value of 6 gives seven slots, 0 through 6.
        s_definitions = new WeaponDefinition[highest + 1];
        s_filled = new bool[highest + 1];

        Add(new WeaponDefinition(WeaponType.None,
            new MeleeBehaviour(3, 1.5f, 45f),
            cooldownTicks: 16, ammoCost: 0,
            aiPreferredRange: 1.2f, aiMaxRange: 1.5f,
            pickupItem: null, rank: 0));
        Add(new WeaponDefinition(WeaponType.Pistol,
            new HitscanBehaviour(3, 10f, 0f, 0f),
            cooldownTicks: 12, ammoCost: 1,
            aiPreferredRange: 7f, aiMaxRange: 10f,
            pickupItem: ItemType.Pistol, rank: 1));
        Add(new WeaponDefinition(WeaponType.Granades,
            new ProjectileBehaviour(ProjectileType.Granade, muzzleUpVelocity: 10f, muzzleForwardVelocity: 10f, 0f),
            cooldownTicks: 64, ammoCost: 3,
            aiPreferredRange: 7f, aiMaxRange: 12f,
            pickupItem: ItemType.Granades, rank: 2));
        Add(new WeaponDefinition(WeaponType.Bazooka,
            new ProjectileBehaviour(ProjectileType.Rocket, muzzleUpVelocity: 0f, muzzleForwardVelocity: 30f, 30f),
            cooldownTicks: 128, ammoCost: 5,
            aiPreferredRange: 8f, aiMaxRange: 11.25f,
            pickupItem: ItemType.Bazooka, rank: 3));
        Add(new WeaponDefinition(WeaponType.Rifle,
            new HitscanBehaviour(3, 12f, 0f, 0f),
            cooldownTicks: 10, ammoCost: 2,
            aiPreferredRange: 8f, aiMaxRange: 12f,
            pickupItem: ItemType.Rifle, rank: 1));
        Add(new WeaponDefinition(WeaponType.Mortar,
            new ProjectileBehaviour(ProjectileType.Mortar, muzzleUpVelocity: 16f, muzzleForwardVelocity: 7f,
                0f),
            cooldownTicks: 96, ammoCost: 4,
            aiPreferredRange: 5.5f, aiMaxRange: 9.5f,
            pickupItem: ItemType.Mortar, rank: 3));
        Add(new WeaponDefinition(WeaponType.Shotgun,
            new ShotgunBehaviour(20, 8.5f, 1f, 8.5f, 30f, 15f, 6),
            cooldownTicks: 44, ammoCost: 3,
            aiPreferredRange: 2.5f, aiMaxRange: 8.5f,
            pickupItem: ItemType.Shotgun, rank: 2));

        // Each declared enum member must have been added above.
        for (int i = 0; i < addedWeapons.Length; i++)
        {
            if (s_filled[(byte)addedWeapons[i]])
                continue;

            throw new InvalidOperationException(
                $"WeaponType.{addedWeapons[i]} hat keinen Eintrag im WeaponCatalog.");
        }
    }

    /// <summary>
    /// A second Add for the same type overwrites the first.
    /// </summary>
    private static void Add(WeaponDefinition definition)
    {
        s_definitions[(byte)definition.Type] = definition;
        s_filled[(byte)definition.Type] = true;
    }

    public static WeaponDefinition Get(WeaponType weaponType)
    {
        int value = (byte)weaponType;
        // Only values past the end of the table throw; a gap inside it returns a default
        // definition.
        if (value >= s_definitions.Length)
            throw new ArgumentOutOfRangeException(nameof(weaponType), weaponType, "Keine WeaponDefinition hinterlegt.");

        return s_definitions[value];
    }

    /// <summary>
    /// Items that grant no weapon can always be taken, while weapon items need a strictly higher
    /// rank. For example, holding the Rifle (rank 1), a Pistol item (rank 1) is refused and a
    /// Granades item (rank 2) is taken.
    /// </summary>
    public static bool CanPickUp(WeaponType current, ItemType item)
    {
        if (!TryGetByPickupItem(item, out WeaponType offered))
            return true;

        return Get(offered).Rank > Get(current).Rank;
    }

    public static bool TryGetByPickupItem(ItemType itemType, out WeaponType weaponType)
    {
        // Returns the first match in table order. Default slots and None have a null PickupItem,
        // so they never match a given item.
        for (int i = 0; i < s_definitions.Length; i++)
        {
            WeaponDefinition definition = s_definitions[i];
            if (definition.PickupItem != itemType)
                continue;

            weaponType = definition.Type;
            return true;
        }

        weaponType = WeaponType.None;
        return false;
    }
}
