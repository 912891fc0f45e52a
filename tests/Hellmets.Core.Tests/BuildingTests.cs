/*
 * Tests a base's build flow: setting an order with an Intent, carrying boxes onto the construction
 * surface, slots filling and merging into one box, and smashing builds for rewards. The
 * end-of-match rules are also checked. The Ordered and CarryOnto helpers drive player 0 through
 * Worlds.Run ticks, so each test reaches its state through the host's own ticks rather than by
 * writing fields. Most hosts skip baking the AI map. Slot ids of 0 mean empty, and a GetBoxById
 * result of -1 means that the box is gone.
 */
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Example;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// Jobs 5, 6 and 13. Base 1's surface point is (8, 8): slot 0 is cell (8, 8), 1 is (8, 7), 2 is
/// (7, 7), 3 is (7, 8).
/// </summary>
public class BuildingTests
{
    private static MatchHost Ordered(BoxBuildType order)
    {
        // No AI map is baked, since these tests only move the human player.
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        // One tick carrying _switchTask and the order sets the order; the assert makes a refused
        // order fail here, not later.
        Worlds.Run(host, 1, new Intent { _switchTask = true, _buildOrder = order });
        Assert.Equal(order, host._world._bases[0]._boxOrderType);
        return host;
    }

    /// <summary>
    /// The player picks up a fresh box, stands south of the cell facing +Z and drops it: the drop
    /// point is the cell one ahead.
    /// </summary>
    private static byte CarryOnto(MatchHost host, int cellX, int cellZ)
    {
        var world = host._world;
        ref var player = ref Worlds.At(host, 0);
        player._position = new Vector3(3.5f, 0f, 3.5f);
        player._yaw = 0f;
        var boxId = world.GetFreeId();
        // The box is spawned one cell ahead of the player, in +Z, which is the direction of yaw 0,
        // so the carry intent can pick it up.
        world.SpawnBox(boxId, new Vector3(3.5f, 0.5f, 4.5f));
        Worlds.Run(host, 1);
        Worlds.Run(host, 1, new Intent { _carry = true });
        // The pickup has to succeed before the player is moved, otherwise the drop below would
        // place nothing.
        Assert.Equal(boxId, Worlds.At(host, 0)._carryingBoxId);

        // The player stands half a cell south of the target cell's centre. For cell (8, 8) that is
        // (8.5, 7.5), and the drop lands one cell ahead in (8, 8).
        Worlds.At(host, 0)._position = new Vector3(cellX + 0.5f, 0f, cellZ - 0.5f);
        Worlds.Run(host, 1, new Intent { _carry = true });
        return boxId;
    }

    [Fact]
    public void BoxesCarriedOntoTheSurfaceFillTheOrderAndCombine()
    {
        var host = Ordered(BoxBuildType.QuadFloor);
        var world = host._world;
        var slots = world._bases[0]._slots;

        var first = CarryOnto(host, 8, 8);
        CarryOnto(host, 7, 8);
        CarryOnto(host, 8, 7);
        world.GetBoxById(first, out var single);
        Assert.Equal((BoxBuildType.Single, (byte)1), (single._boxBuildType, single._baseId));
        Assert.Equal(new Vector3(8.5f, 0.5f, 8.5f), single._position);
        // With three of the four QuadFloor cells filled, the boxes stay separate Single boxes
        // owned by base id 1, each centred on its cell.
        Assert.Equal(3, world._boxCount);

        CarryOnto(host, 7, 7);

        // When the fourth box fills the order, every used slot points to slot 0's box and the
        // other three are despawned.
        var keptId = slots[0];
        Assert.All(slots.Take(4), id => Assert.Equal(keptId, id));
        Assert.Equal(1, world._boxCount);
        world.GetBoxById(keptId, out var combined);
        Assert.Equal(BoxBuildType.QuadFloor, combined._boxBuildType);
        Assert.True(combined._sizeX && combined._sizeZ && !combined._sizeY);
        // The merged box is centred between cells 7 and 8 on both axes: (7.5 + 8.5) / 2 = 8.
        Assert.Equal(new Vector3(8f, 0.5f, 8f), combined._position);
        Assert.Null(world._bases[0].GetPlacementSlot());
    }

    [Fact]
    public void BoxOnACellTheOrderDoesNotUseIsRefused()
    {
        var host = Ordered(BoxBuildType.DoubleFloor);
        var world = host._world;

        // Cell (8, 8) is slot 0, which DoubleFloor does not use, so the box keeps base id 0 and no
        // slot is filled.
        var boxId = CarryOnto(host, 8, 8);

        world.GetBoxById(boxId, out var refused);
        Assert.Equal(0, refused._baseId);
        Assert.All(world._bases[0]._slots, id => Assert.Equal(0, id));
    }

    [Fact]
    public void UpperSlotTakesABoxOnlyAboveAFilledOne()
    {
        var host = Ordered(BoxBuildType.DoubleStanding);
        var world = host._world;
        var slots = world._bases[0]._slots;

        var lower = CarryOnto(host, 7, 7);
        Assert.Equal(lower, slots[2]);
        // Slot 6 is the upper place above slot 2; it stays empty until slot 2 is filled.
        Assert.Equal(0, slots[6]);

        CarryOnto(host, 7, 7);

        Assert.Equal(lower, slots[2]);
        Assert.Equal(lower, slots[6]);
        world.GetBoxById(lower, out var standing);
        Assert.Equal(BoxBuildType.DoubleStanding, standing._boxBuildType);
        Assert.True(standing._sizeY && !standing._sizeX && !standing._sizeZ);
        // Two stacked unit boxes centred at 0.5 and 1.5 merge into one centred at Y 1.
        Assert.Equal(new Vector3(7.5f, 1f, 7.5f), standing._position);
        Assert.Equal(2, standing.GetHeight());
    }

    [Fact]
    public void FallingBoxLandsInAFreeSlot()
    {
        var host = Ordered(BoxBuildType.Single);
        var world = host._world;
        var boxId = world.GetFreeId();
        // The box is dropped from height 6 over cell (7, 7), the only cell a Single order takes
        // (slot 2).
        world.SpawnBox(boxId, new Vector3(7.5f, 6f, 7.5f));

        Worlds.Run(host, 64);

        world.GetBoxById(boxId, out var landed);
        Assert.Equal(boxId, world._bases[0]._slots[2]);
        Assert.Equal((BoxBuildType.Single, (byte)1), (landed._boxBuildType, landed._baseId));
        Assert.Equal(0.5f, landed._position.Y);
    }

    [Fact]
    public void EachOrderAllowsItsOwnCellsOnly()
    {
        var surface = new BaseState
        {
            _id = 1, _constructionSurface = new ShortVector2(8, 8), _slots = new byte[8]
        };
        // The cells are listed in slot order 0 to 3, so each Allowed result is a list of slot
        // numbers.
        ShortVector2[] cells = [new(8, 8), new(8, 7), new(7, 7), new(7, 8)];

        int[] Allowed(BoxBuildType order) => Enumerable.Range(0, 4)
            .Where(i => BaseMath.TryGetPlacementSlot(surface with { _boxOrderType = order }, cells[i], out _)).ToArray();

        Assert.Empty(Allowed(BoxBuildType.Free));
        Assert.Equal([2], Allowed(BoxBuildType.Single));
        Assert.Equal([1, 2], Allowed(BoxBuildType.DoubleFloor));
        Assert.Equal([2], Allowed(BoxBuildType.DoubleStanding));
        Assert.Equal([0, 1, 2, 3], Allowed(BoxBuildType.QuadFloor));
        Assert.Equal([1, 2], Allowed(BoxBuildType.QuadStanding));
        // Cell (9, 8) is outside the four surface cells.
        Assert.False(BaseMath.TryGetPlacementSlot(surface with { _boxOrderType = BoxBuildType.FullBox }, new ShortVector2(9, 8), out _));
        // A destroyed surface refuses cell (8, 8) as well.
        Assert.False(BaseMath.TryGetPlacementSlot(surface with { _boxOrderType = BoxBuildType.FullBox, _constructionSurfaceDestroyed = true }, cells[0], out _));
    }

    [Fact]
    public void PlayerOrdersUpToFullBoxAreTakenAndAnUnsentOrderIsNot()
    {
        var host = Ordered(BoxBuildType.FullBox);
        // An order of N is not taken, and the base keeps the FullBox order it already had.
        Worlds.Run(host, 1, new Intent { _switchTask = true, _buildOrder = BoxBuildType.N });
        Assert.Equal(BoxBuildType.FullBox, host._world._bases[0]._boxOrderType);
    }

    [Fact]
    public void SmashingAFinishedBuildGivesItsRewardAndResetsTheOrder()
    {
        var host = Ordered(BoxBuildType.QuadFloor);
        var world = host._world;
        CarryOnto(host, 8, 8);
        CarryOnto(host, 7, 8);
        CarryOnto(host, 8, 7);
        CarryOnto(host, 7, 7);
        var combinedId = world._bases[0]._slots[0];

        // Stand south of the combined box, facing it.
        Worlds.At(host, 0)._position = new Vector3(8f, 0f, 6.4f);
        Worlds.Run(host, 1);
        Worlds.Run(host, 1, new Intent { _destroy = true });

        Assert.Equal(-1, world.GetBoxById(combinedId, out _));
        Assert.All(world._bases[0]._slots, id => Assert.Equal(0, id));
        Assert.Equal(BoxBuildType.Free, world._bases[0]._boxOrderType);
        // With the default weapon set, a finished QuadFloor gives a Bazooka, the first item
        // spawned in this match.
        Assert.Equal(ItemType.Bazooka, world._items[0]._itemType);
    }

    [Theory]
    [InlineData(WeaponSetId.Standard)]
    [InlineData(WeaponSetId.AssaultSquad)]
    public void SmashRewardsFollowTheBuildTypeAndTheWeaponSet(WeaponSetId weaponSet)
    {
        var worldParams = Worlds.Flat();
        worldParams._weaponSet = weaponSet;
        var host = new MatchHost(worldParams, bakeAiMap: false);
        var world = host._world;
        var standard = weaponSet == WeaponSetId.Standard;

        void Smash(BoxBuildType type)
        {
            Worlds.At(host, 0)._position = new Vector3(12.5f, 0f, 12.5f);
            Worlds.At(host, 0)._yaw = 0f;
            var id = world.GetFreeId();
            world.SpawnBox(id, new Vector3(12.5f, 0.5f, 13.5f));
            // The box type is written straight into the world's box array, so each reward can be
            // tested without building the box.
            world._boxes[world.GetBoxById(id, out _)]._boxBuildType = type;
            Worlds.Run(host, 1);
            Worlds.Run(host, 1, new Intent { _destroy = true });
            Assert.Equal(-1, world.GetBoxById(id, out _));
        }

        // The newest live item sits at index _itemCount - 1.
        ItemType LastItem() => world._items[world._itemCount - 1]._itemType;

        // A free box alternates by tick parity.
        Smash(BoxBuildType.Free);
        var first = LastItem();
        // Each Smash takes two ticks. Without this extra tick, both Free smashes would land on
        // ticks of the same parity and give the same item.
        Worlds.Run(host, 1);
        Smash(BoxBuildType.Free);
        Assert.NotEqual(first, LastItem());
        Assert.Contains(ItemType.Ammo, new[] { first, LastItem() });

        Smash(BoxBuildType.Single);
        Assert.Equal(standard ? ItemType.Pistol : ItemType.Rifle, LastItem());
        Smash(BoxBuildType.DoubleFloor);
        Assert.Equal(standard ? ItemType.Granades : ItemType.Shotgun, LastItem());
        Smash(BoxBuildType.QuadFloor);
        Assert.Equal(standard ? ItemType.Bazooka : ItemType.Mortar, LastItem());

        Smash(BoxBuildType.DoubleStanding);
        Smash(BoxBuildType.QuadStanding);
        var roster = world._bases[0];
        // The two standing builds bring the roster to three hellmets, and the one at index 2 is a
        // super with 150 health.
        Assert.Equal(3, roster._hellmetCount);
        world.GetHellmetById(roster._hellmetIds[2], out var super);
        Assert.True(super._isSuper);
        Assert.Equal(150, super._health);

        Smash(BoxBuildType.FullBox);
        // A FullBox smash spawns a Tank as the world's first vehicle.
        Assert.Equal(1, world._vehicleCount);
        Assert.Equal(VehicleType.Tank, world._vehicles[0]._type);
    }

    [Fact]
    public void BaseWithoutLivingHellmetsIsOutAndTheLastTeamWins()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;
        ref var victim = ref Worlds.At(host, 1);
        victim._health = 2;
        // Base 1's player faces base 2's hellmet at arm's length and punches it.
        Worlds.At(host, 0)._position = victim._position - new Vector3(0f, 0f, 1f);
        Worlds.At(host, 0)._yaw = 0f;

        // Past the first weapon cooldown of the match.
        Worlds.Run(host, 16);
        Worlds.Run(host, 1, new Intent { _attack = true });
        // The hellmet count drops on the tick of the punch itself, but _isOut is set only on the
        // following tick.
        Assert.Equal(0, world._bases[1]._hellmetCount);
        Assert.Single(world._meleeEvents);

        Worlds.Run(host, 1);
        Assert.True(world._bases[1]._isOut);
        // Base 2 is reported lost first, then base 1's event carries _gameOver because no other
        // base remains.
        Assert.Equal(
            [new LostEvent { _playerId = 2 }, new LostEvent { _playerId = 1, _gameOver = true }],
            world._lostEvents);
        Assert.True(world.TryGetMatchResult(out var winner, out var reason));
        Assert.Equal((1, EndGameReason.LastTeamStanding), (winner, reason));
        var scores = world.BuildScores();
        // The scores credit base 1 with one kill and base 2 with one death.
        Assert.Equal((1, 1, 0), (scores[0]._baseId, scores[0]._kills, scores[0]._deaths));
        Assert.Equal((2, 0, 1), (scores[1]._baseId, scores[1]._kills, scores[1]._deaths));
    }

    [Fact]
    public void TimeLimitGivesTheKillLeaderOrADraw()
    {
        var worldParams = Worlds.Flat();
        worldParams._maxTicks = 10;
        var host = new MatchHost(worldParams, bakeAiMap: false);
        var world = host._world;

        // Ten ticks with _maxTicks of 10 are not yet over the limit; the eleventh tick ends the
        // match.
        Worlds.Run(host, 10);
        Assert.False(world.TryGetMatchResult(out _, out _));
        Worlds.Run(host, 1);
        Assert.True(world.TryGetMatchResult(out var winner, out var reason));
        // With no kills on either side, the winner is 0, which marks a draw.
        Assert.Equal((0, EndGameReason.TimeUp), (winner, reason));

        // The result is worked out again on each call. Giving base index 1 two kills therefore
        // makes base id 2 both the winner and the kill leader.
        world._bases[1]._kills = 2;
        world.TryGetMatchResult(out winner, out _);
        Assert.Equal(2, winner);
        Assert.True(world.TryGetKillLeader(out var leader));
        Assert.Equal(2, leader);
    }

    [Fact]
    public void HouseDamageAndAbandoningDestroyTheSurface()
    {
        var host = Ordered(BoxBuildType.QuadFloor);
        var world = host._world;
        var placed = CarryOnto(host, 8, 8);

        // DamageHouse returns true only on the hit that destroys the surface. 200 leaves 300, the
        // next 300 destroys it, and any later hit returns false.
        Assert.False(world.DamageHouse(2, 200));
        Assert.Equal(300, world._bases[1]._baseHealth);
        Assert.True(world.DamageHouse(2, 300));
        Assert.True(world._bases[1]._constructionSurfaceDestroyed);
        Assert.False(world.DamageHouse(2, 10));

        // The game's server abandons a base between ticks: the next tick despawns the boxes on
        // its surface.
        world.AbandonBase(1);
        Assert.Equal(0, world._bases[0]._baseHealth);
        Assert.True(world._bases[0]._constructionSurfaceDestroyed);
        Assert.Equal(BoxBuildType.Free, world._bases[0]._boxOrderType);
        Worlds.Run(host, 1);
        Assert.Equal(-1, world.GetBoxById(placed, out _));
        // After abandoning, the centre of cell (8, 8) no longer counts as inside any base.
        Assert.False(world.IsInsideBase(8.5f, 8.5f, out _, out _));
    }
}
