/*
 * Runs short duels through MatchHost and checks what one firing tick does: melee, the hitscan
 * guns, shotgun falloff, projectile shells, friendly fire, kills with loot, cooldown and ammo
 * refusals, throwing a carried box, tower rockets and the tank gun. Most tests build a match with
 * Duel, fire with the shared Fire intent, then read health, ammo and the world's per-tick event
 * lists. Some tests call HitscanBehaviour directly, to check falloff or a single ray without
 * running a tick.
 */
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Example;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// Jobs 7, 8 and the gun of 9. Base 1's player stands at (10.5, 10.5) facing +Z; base 2's hellmet
/// stands the given distance ahead of it.
/// </summary>
public class CombatTests
{
    /// <summary>
    /// The attack flag is the only field set, so any other effect seen after a firing tick comes
    /// from the shot itself.
    /// </summary>
    private static readonly Intent Fire = new() { _attack = true };

    /// <summary>
    /// Builds a flat match, sets the player's weapon and both positions, and only then runs 130
    /// idle ticks, so the first Fire of a test is not held back by the match's opening cooldown.
    /// startHellmets and friendlyFire pass straight into the world parameters.
    /// </summary>
    private static MatchHost Duel(float enemyDistance, WeaponType weapon, byte startHellmets = 1, bool friendlyFire = false,
        bool towers = false)
    {
        var worldParams = Worlds.Flat(startHellmets);
        worldParams._friendlyFire = friendlyFire;
        if (towers)
        {
            // Base 1's tower at (4, 4) and base 2's at (20, 4), out of reach of the duel.
            worldParams._towerPositions = [new ShortVector2(4, 4), new ShortVector2(20, 4)];
            worldParams._towerOwners = [1, 2];
        }

        var host = new MatchHost(worldParams, bakeAiMap: false);
        // Taken by ref so the position and weapon writes reach the world's own hellmet.
        ref var player = ref Worlds.At(host, 0);
        player._position = new Vector3(10.5f, 0f, 10.5f);
        player._weaponType = weapon;
        Worlds.At(host, 1)._position = new Vector3(10.5f, 0f, 10.5f + enemyDistance);
        // Past the first cooldown of the match.
        Worlds.Run(host, 130);
        return host;
    }

    [Fact]
    public void BareHandsHitTheNearestEnemyInReach()
    {
        // At 1.2 units a bare-handed attack deals 3 damage, and the melee event carries the
        // attacker's id.
        var host = Duel(1.2f, WeaponType.None);
        Worlds.Run(host, 1, Fire);
        Assert.Equal(97, Worlds.At(host, 1)._health);
        Assert.Equal(Worlds.At(host, 0)._id, host._world._meleeEvents.Single()._hellmetId);

        // At 2 units the punch does no damage, but one melee event is still recorded, so a swing
        // that misses is logged too.
        var far = Duel(2f, WeaponType.None);
        Worlds.Run(far, 1, Fire);
        Assert.Equal(100, Worlds.At(far, 1)._health);
        Assert.Single(far._world._meleeEvents);
    }

    [Fact]
    public void PistolAndRifleHitWithinTheirRangeOnly()
    {
        // At 8 units the pistol deals 3 damage for 1 ammo; the shot's origin is one unit ahead of
        // the player on +Z, at height 1.32.
        var pistol = Duel(8f, WeaponType.Pistol);
        Worlds.Run(pistol, 1, Fire);
        Assert.Equal(97, Worlds.At(pistol, 1)._health);
        Assert.Equal(99, Worlds.At(pistol, 0)._ammo);
        var shot = pistol._world._hitScanEvents.Single();
        Assert.True(shot._isHit);
        Assert.Equal((byte)1, shot._ownerId);
        Assert.Equal(new Vector3(10.5f, 1.32f, 11.5f), shot._origin);

        // At 12 units the pistol misses, and its event reports a length of 10, the ray's full
        // reach. The rifle hits at the same distance for 2 ammo.
        var outOfRange = Duel(12f, WeaponType.Pistol);
        Worlds.Run(outOfRange, 1, Fire);
        Assert.Equal(100, Worlds.At(outOfRange, 1)._health);
        Assert.False(outOfRange._world._hitScanEvents.Single()._isHit);
        Assert.Equal(10f, outOfRange._world._hitScanEvents.Single()._length);

        var rifle = Duel(12f, WeaponType.Rifle);
        Worlds.Run(rifle, 1, Fire);
        Assert.Equal(97, Worlds.At(rifle, 1)._health);
        Assert.Equal(98, Worlds.At(rifle, 0)._ammo);
    }

    [Fact]
    public void ShotgunHitsInItsConeWithFalloff()
    {
        var host = Duel(5f, WeaponType.Shotgun);
        // Moving the target 2 units aside puts it at sqrt(25 + 4) = 5.39 units, off the aim line
        // yet still inside the cone.
        Worlds.At(host, 1)._position += new Vector3(2f, 0f, 0f);
        Worlds.Run(host, 1, Fire);

        // 20 damage falls off from 1 to 8.5 units: at 5.39 units it is 20 * (1 - 0.5 * 4.39 / 7.5).
        Assert.Equal(100 - 14, Worlds.At(host, 1)._health);
        // All 6 pellets are reported in a single event. The shooter's negative Z external velocity
        // is recoil against its +Z facing.
        Assert.Equal(6, host._world._hitScanEvents.Single()._pelletCount);
        Assert.True(Worlds.At(host, 0)._externalVelocity.Z < 0f);
    }

    /// <summary>
    /// Each row gives a weapon, the target distance and a tick limit within which the shell must
    /// land.
    /// </summary>
    [Theory]
    [InlineData(WeaponType.Bazooka, 5f, 30)]
    [InlineData(WeaponType.Granades, 10f, 120)]
    [InlineData(WeaponType.Mortar, 9f, 120)]
    public void ProjectileWeaponsLaunchShellsThatExplodeDamageAndPush(WeaponType weapon, float distance, int ticks)
    {
        var host = Duel(distance, weapon);
        var world = host._world;

        // The launch tick spawns one projectile and takes the weapon's AmmoCost from the starting
        // 100 ammo.
        Worlds.Run(host, 1, Fire);
        Assert.Equal(1, world._projectileCount);
        Assert.Equal(100 - WeaponCatalog.Get(weapon).AmmoCost, Worlds.At(host, 0)._ammo);

        var pushed = false;
        // The loop stops as soon as the shell is gone. pushed records any tick on which the blast
        // gave the target upward velocity.
        for (var i = 0; i < ticks && world._projectileCount > 0; i++)
        {
            Worlds.Run(host, 1);
            pushed |= Worlds.At(host, 1)._linearVelocity.Y > 0f;
        }

        Assert.Equal(0, world._projectileCount);
        // The range 80 to 99 requires damage without a kill, so the target is still readable at
        // index 1.
        Assert.InRange(Worlds.At(host, 1)._health, 80, 99);
        Assert.True(pushed);
    }

    [Fact]
    public void AlliesAreSparedUnlessFriendlyFireIsOn()
    {
        foreach (var friendlyFire in new[] { false, true })
        {
            // The enemy is 30 units away, beyond pistol range, so only the ally placed 4 units
            // ahead on the line of fire can take the hit: 100 health with friendly fire off, 97
            // with it on.
            var host = Duel(30f, WeaponType.Pistol, startHellmets: 2, friendlyFire);
            Worlds.At(host, 0, 1)._position = new Vector3(10.5f, 0f, 14.5f);
            Worlds.Run(host, 1, Fire);
            Assert.Equal(friendlyFire ? 97 : 100, Worlds.At(host, 0, 1)._health);
        }
    }

    [Fact]
    public void KillDespawnsTheVictimDropsLootAndCounts()
    {
        var host = Duel(5f, WeaponType.Pistol);
        var world = host._world;
        // With 3 health left, one pistol hit of 3 kills the target.
        Worlds.At(host, 1)._health = 3;
        // The victim's rifle becomes the first dropped item.
        Worlds.At(host, 1)._weaponType = WeaponType.Rifle;

        Worlds.Run(host, 1, Fire);

        // The kill removes base 2's only hellmet, leaving one hellmet in the world.
        Assert.Equal(0, world._bases[1]._hellmetCount);
        Assert.Equal(1, world._hellmetCount);
        // The first item is the weapon, followed by 4 or 5 health or ammo pickups.
        var items = world._items.Take(world._itemCount).Select(item => item._itemType).ToArray();
        Assert.Equal(ItemType.Rifle, items[0]);
        Assert.InRange(items.Length, 5, 6);
        Assert.All(items.Skip(1), type => Assert.Contains(type, new[] { ItemType.Health, ItemType.Ammo }));
        Assert.Equal((1, 0), (world._bases[0]._kills, world._bases[0]._deaths));
        Assert.Equal((0, 1), (world._bases[1]._kills, world._bases[1]._deaths));
    }

    [Fact]
    public void CooldownAndAmmoRefuseAShotWithoutCost()
    {
        // After the first shot, 11 more ticks of Fire neither hit nor spend ammo; the 12th tick
        // after the shot fires again and brings health from 97 to 94.
        var host = Duel(5f, WeaponType.Pistol);
        Worlds.Run(host, 1, Fire);
        Worlds.Run(host, 11, Fire);
        Assert.Equal(97, Worlds.At(host, 1)._health);
        Assert.Equal(99, Worlds.At(host, 0)._ammo);
        Worlds.Run(host, 1, Fire);
        Assert.Equal(94, Worlds.At(host, 1)._health);

        // With no ammo, 20 ticks of Fire, well past the cooldown, produce no damage and no hitscan
        // event. The empty list also shows that the shot from the earlier tick is no longer held.
        Worlds.At(host, 0)._ammo = 0;
        Worlds.Run(host, 20, Fire);
        Assert.Equal(94, Worlds.At(host, 1)._health);
        Assert.Empty(host._world._hitScanEvents);
    }

    [Fact]
    public void FiringWhileCarryingThrowsTheBox()
    {
        // The enemy stands 30 units away so that no pistol shot can land, and only the throw is
        // observed.
        var host = Duel(30f, WeaponType.Pistol);
        var world = host._world;
        var boxId = world.GetFreeId();
        world.SpawnBox(boxId, new Vector3(10.5f, 0.5f, 11.5f));
        Worlds.Run(host, 1);
        Worlds.Run(host, 1, new Intent { _carry = true });
        Assert.Equal(boxId, Worlds.At(host, 0)._carryingBoxId);

        // Firing while carrying releases the box instead of shooting. The box leaves with 3 units
        // of upward and 2 of forward (+Z) velocity, and the carrier's box link is cleared.
        Worlds.Run(host, 1, Fire);

        world.GetBoxById(boxId, out var thrown);
        Assert.Equal(0, Worlds.At(host, 0)._carryingBoxId);
        Assert.Equal(3f, thrown._linearVelocity.Y, 3);
        Assert.Equal(2f, thrown._linearVelocity.Z, 3);
    }

    [Fact]
    public void FalloffIsFullBeforeItsStartAndHalfPastItsEnd()
    {
        // With a start of 1 and an end of 9, distance 5 is half way, so 20 * (1 - 0.5 * 4 / 8) =
        // 15. Past the end the damage stays at half, 10. A zero span, or an end before the start,
        // leaves the full 20.
        Assert.Equal(20, HitscanBehaviour.ApplyFalloff(20, 0f, 0f, 50f));
        Assert.Equal(20, HitscanBehaviour.ApplyFalloff(20, 5f, 2f, 4f));
        Assert.Equal(20, HitscanBehaviour.ApplyFalloff(20, 1f, 9f, 1f));
        Assert.Equal(15, HitscanBehaviour.ApplyFalloff(20, 1f, 9f, 5f));
        Assert.Equal(10, HitscanBehaviour.ApplyFalloff(20, 1f, 9f, 30f));
    }

    [Fact]
    public void TowerFiresRocketsAtEnemiesInRangeAndSightThenReloads()
    {
        var worldParams = Worlds.Flat();
        // A single tower at (16, 16) belongs to base 1.
        worldParams._towerPositions = [new ShortVector2(16, 16)];
        worldParams._towerOwners = [1];
        var host = new MatchHost(worldParams, bakeAiMap: false);
        var world = host._world;
        // Its own base's hellmet next to it draws no fire.
        Worlds.At(host, 0)._position = new Vector3(16f, 0f, 19f);
        // The enemy stands 8 units straight ahead of the tower, and after 2 ticks no rocket has
        // been fired: it is out of range.
        Worlds.At(host, 1)._position = new Vector3(16f, 0f, 24f);
        Worlds.Run(host, 2);
        Assert.Equal(0, world._projectileCount);

        // At (20, 20), about 5.66 units away diagonally, the next tick launches a rocket marked as
        // fired from the tower.
        Worlds.At(host, 1)._position = new Vector3(20f, 0f, 20f);
        Worlds.Run(host, 1);
        Assert.Equal(ProjectileType.Rocket, world._projectiles[0]._projectileType);
        Assert.True(world._projectiles[0]._fromTower);
        var firedAt = world._tick;

        var damaged = false;
        // For 127 ticks after the launch there is never more than one projectile, so the tower
        // does not fire again while the first rocket is in flight or while it reloads.
        while (world._tick < firedAt + 127)
        {
            Worlds.Run(host, 1);
            damaged |= Worlds.At(host, 1)._health < 100;
            Assert.True(world._projectileCount <= 1);
        }

        Assert.True(damaged);
        // Back in range after the blast's knockback.
        Worlds.At(host, 1)._position = new Vector3(20f, 0f, 20f);
        // On the 128th tick after the launch, with the enemy back in range, a new rocket appears.
        Worlds.Run(host, 1);
        Assert.Equal(1, world._projectileCount);
    }

    [Fact]
    public void TankGunHitsAnEnemyAheadButNeverItsOwnVehicle()
    {
        // towers places base 1's tower at (4, 4) and base 2's at (20, 4), which the later rays are
        // aimed at. The tank spawns between the player and the enemy, who stands at 16.5.
        var host = Duel(6f, WeaponType.None, towers: true);
        var world = host._world;
        var tankId = world.GetFreeId();
        world.SpawnVehicle(tankId, new Vector3(10.5f, 0f, 12f), VehicleType.Tank);
        // These 97 ticks after the spawn clear the vehicle's enter delay, so the next action tick
        // seats the player.
        Worlds.Run(host, 97);
        Worlds.Run(host, 1, new Intent { _action = true });
        Assert.Equal(tankId, Worlds.At(host, 0)._vehicleId);

        // The tank's gun hits the enemy for 3, and the event names the tank as the shot's source.
        Worlds.Run(host, 1, Fire);

        Assert.Equal(97, Worlds.At(host, 1)._health);
        var shot = world._hitScanEvents.Single();
        Assert.Equal(tankId, shot._sourceVehicleId);
        Assert.True(shot._isHit);

        // From inside its own hull the gun passes through it to the enemy's tank behind.
        Worlds.At(host, 1)._position = new Vector3(20f, 0f, 20f);
        var enemyTank = world.GetFreeId();
        world.SpawnVehicle(enemyTank, new Vector3(10.5f, 0f, 20f), VehicleType.Tank);
        // The ray starts at (10.5, 1, 12), inside the shooter's own tank. The own tank keeps 300
        // health, while the enemy tank 8 units ahead drops to 297.
        HitscanBehaviour.Resolve(world, Worlds.At(host, 0)._id, tankId, new Vector3(10.5f, 1f, 12f), Vector3.UnitZ, 10f, 3, 1);
        world.GetVehicleById(tankId, out var own);
        world.GetVehicleById(enemyTank, out var enemy);
        Assert.Equal((300, 297), (own._health, enemy._health));

        // An enemy tower or house on the ray takes the shot and ends the beam; its own side's never.
        var shooter = Worlds.At(host, 0)._id;
        // A length of 4.5 from x 14 stops the ray short of base 2's tower centre at x 20, and that
        // tower takes 3 damage.
        HitscanBehaviour.Resolve(world, shooter, tankId, new Vector3(14f, 1f, 4f), Vector3.UnitX, 10f, 3, 1);
        Assert.Equal(4.5f, world._hitScanEvents.Last()._length, 4);
        // Aimed at base 1's own tower, the shot passes it by: towers[0] keeps 150, and the 147 on
        // towers[1] comes from the previous ray.
        HitscanBehaviour.Resolve(world, shooter, tankId, new Vector3(8f, 1f, 4f), -Vector3.UnitX, 10f, 3, 1);
        Assert.Equal(147, world._towers[1]._health);
        Assert.Equal(150, world._towers[0]._health);

        // The +X ray from (22, 16) ends at 4 units on base 2's side and takes 3 from its base
        // health. The -X ray toward base 1's side leaves base 1 at 500.
        HitscanBehaviour.Resolve(world, shooter, tankId, new Vector3(22f, 1f, 16f), Vector3.UnitX, 10f, 3, 1);
        Assert.Equal(4f, world._hitScanEvents.Last()._length, 4);
        HitscanBehaviour.Resolve(world, shooter, tankId, new Vector3(8f, 1f, 16f), -Vector3.UnitX, 10f, 3, 1);
        Assert.Equal(497, world._bases[1]._baseHealth);
        Assert.Equal(500, world._bases[0]._baseHealth);
    }
}
