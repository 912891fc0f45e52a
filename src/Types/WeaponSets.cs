/*
 * Defines the fixed weapon sets and looks them up by id: Get throws on an unknown id,
 * GetOrStandard falls back to Standard, and Exists only reports. Each set's rewards come from
 * BuildRewards, whose parameter order fixes which reward goes to which build type.
 */
using System;

namespace Hellmets.Core.ECS.Types;

public static class WeaponSets
{
    /// <summary>
    /// Builds a new reward array on each call.
    /// </summary>
    private static BoxReward[] StandardRewards() => BuildRewards(
        free: BoxReward.OfAlternatingItems(ItemType.SimpleHealth, ItemType.Ammo),
        single: BoxReward.OfItem(ItemType.Pistol),
        doubleFloor: BoxReward.OfItem(ItemType.Granades),
        doubleStanding: BoxReward.OfHellmet(false, ItemType.BigHeart),
        quadFloor: BoxReward.OfItem(ItemType.Bazooka),
        quadStanding: BoxReward.OfHellmet(true, ItemType.BigHeart),
        fullBox: BoxReward.OfVehicle(VehicleType.Tank));

    public static readonly WeaponSet Standard = new(WeaponSetId.Standard, "Standard", StandardRewards());

    public static readonly WeaponSet AssaultSquad = new(WeaponSetId.AssaultSquad, "AssaultSquad", BuildRewards(
        free: BoxReward.OfAlternatingItems(ItemType.Ammo, ItemType.SimpleHealth),
        single: BoxReward.OfItem(ItemType.Rifle),
        doubleFloor: BoxReward.OfItem(ItemType.Shotgun),
        doubleStanding: BoxReward.OfHellmet(false, ItemType.BigHeart),
        quadFloor: BoxReward.OfItem(ItemType.Mortar),
        quadStanding: BoxReward.OfHellmet(true, ItemType.BigHeart),
        fullBox: BoxReward.OfVehicle(VehicleType.Tank)));

    /// <summary>
    /// Static field initialisers run in textual order, so Standard and AssaultSquad are already set
    /// here. Moving this line above them would fill the array with nulls.
    /// </summary>
    private static readonly WeaponSet[] s_all = { Standard, AssaultSquad };

    /// <summary>
    /// Returns the shared array itself, so a caller writing into it changes the registry for
    /// everyone.
    /// </summary>
    public static WeaponSet[] All => s_all;

    public static WeaponSet Get(WeaponSetId id)
    {
        // Linear search; with duplicate ids the first set in the array wins.
        for (int i = 0; i < s_all.Length; i++)
            if (s_all[i].Id == id) return s_all[i];
        throw new ArgumentOutOfRangeException(nameof(id), id, "Kein solches Waffenset.");
    }

    // Eine unbekannte Id ergibt das Standardset, keinen Fehler.
    public static WeaponSet GetOrStandard(WeaponSetId id)
    {
        for (int i = 0; i < s_all.Length; i++)
            if (s_all[i].Id == id) return s_all[i];
        return Standard;
    }

    public static bool Exists(WeaponSetId id)
    {
        for (int i = 0; i < s_all.Length; i++)
            if (s_all[i].Id == id) return true;
        return false;
    }

    // In BoxBuildType-Reihenfolge, deshalb positional.
    private static BoxReward[] BuildRewards(BoxReward free, BoxReward single, BoxReward doubleFloor,
        BoxReward doubleStanding, BoxReward quadFloor, BoxReward quadStanding, BoxReward fullBox)
        => new[] { free, single, doubleFloor, doubleStanding, quadFloor, quadStanding, fullBox };
}
