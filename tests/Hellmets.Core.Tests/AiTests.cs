/*
 * Exercises the bot and follower AI both through whole match ticks on MatchHost and through direct
 * calls to HellmetStateMachine.DecideTask and SetPath. Each test builds a world from Worlds.Flat
 * or the Ridge variant and places hellmets through Worlds.At. Some tests then run ticks and count
 * events or measure positions. Others hand the state machine a lone HellmetState and read back its
 * _hellmetAi. Loop limits are written as multiples of 64 ticks.
 */
using System;
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Example;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// Job 12: bots and followers, with the AI map baked.
/// </summary>
public class AiTests
{
    /// <summary>
    /// Y is dropped, so height differences never count against the follow ranges; for example,
    /// (22.5, 0, 8.5) and (10.5, 0, 8.5) are 12 apart.
    /// </summary>
    private static float FlatDistance(HellmetState a, HellmetState b)
        => Vector2.Distance(new Vector2(a._position.X, a._position.Z), new Vector2(b._position.X, b._position.Z));

    /// <summary>
    /// A steep ridge along x 15..17 from the bottom edge up to z 24; the way around is above it.
    /// </summary>
    private static Hellmets.Core.Networking.Types.Lobby.WorldParams Ridge()
    {
        var worldParams = Worlds.Flat();
        // Only height-map column x = 16 is raised, for rows z 0 through 24. The path tests treat
        // the open band 15 < x < 17 below z 25 as the ridge.
        for (var z = 0; z <= 24; z++)
            worldParams._heightMap[16, z] = 40;
        return worldParams;
    }

    [Fact]
    public void BotBaseBuildsItsOrderAndCashesItIn()
    {
        var worldParams = Worlds.Flat(startHellmets: 2);
        // The first base stays human-driven and the second is run as a bot, which is why
        // world._bases[1] is the base watched below.
        worldParams._botBases = [false, true];
        var host = new MatchHost(worldParams);
        var world = host._world;
        Worlds.At(host, 0)._position = new Vector3(2f, 0f, 2f);

        var bot = world._bases[1];
        // Keeps ticking while the bot base has no order (Free) or still has an open placement
        // slot. It stops once an order exists and every slot it needs is filled, or after 64 * 60
        // ticks.
        for (var tick = 0; tick < 64 * 60 && (bot._boxOrderType == BoxBuildType.Free || bot.GetPlacementSlot() != null);
             tick++)
        {
            host.Tick();
            // The base is read again after each tick so that the loop condition sees the latest
            // order and slots.
            bot = world._bases[1];
        }

        // A slot value of 0 means empty, so any nonzero id shows that a box was placed.
        Assert.Contains(bot._slots, id => id != 0);
        Assert.Null(bot.GetPlacementSlot());

        // Any bot of the base on foot takes the finished build, not only the leader; one that gave
        // it up smashes a loose box first, which lets it try again.
        var buildId = bot._slots.First(id => id != 0);
        var follower = Worlds.At(host, 1, 1);
        ref var ai = ref follower._hellmetAi;
        // Clearing the whole AI state makes DecideTask choose a task from scratch, with no earlier
        // target or step.
        ai = default;
        HellmetStateMachine.DecideTask(world, bot, ref follower, false);
        Assert.Equal((BuildStep.ApproachBox, buildId), (ai._buildStep, ai._targetBoxId));
        // Marking the finished build as ignored forces DecideTask to pick another target, which
        // must be a loose Free box with a real id.
        ai = new HellmetAI { _ignoreBoxId = buildId };
        HellmetStateMachine.DecideTask(world, bot, ref follower, false);
        world.GetBoxById(ai._targetBoxId, out var loose);
        Assert.Equal((BuildStep.ApproachBox, BoxBuildType.Free), (ai._buildStep, loose._boxBuildType));
        Assert.NotEqual(0, loose._id);

        var cashedIn = false;
        for (var tick = 0; tick < 64 * 30 && !cashedIn; tick++)
        {
            host.Tick();
            // Counts as cashed in if any reward shows: a third hellmet on the base, any vehicle,
            // or a live item (only the first _itemCount entries) lying at z above 16.
            cashedIn = world._bases[1]._hellmetCount > 2 || world._vehicleCount > 0 ||
                       world._items.Take(world._itemCount).Any(item => item._position.Z > 16f);
        }

        Assert.True(cashedIn);
    }

    [Fact]
    public void BotAttacksAnEnemyInAggroRange()
    {
        var worldParams = Worlds.Flat();
        worldParams._botBases = [false, true];
        var host = new MatchHost(worldParams);
        var world = host._world;
        // The bot needs a weapon to attack; the player gets none, so only base 2 should land hits.
        Worlds.At(host, 1)._weaponType = WeaponType.Pistol;
        Worlds.At(host, 0)._position = Worlds.At(host, 1)._position + new Vector3(-6f, 0f, 0f);

        var botId = Worlds.At(host, 1)._id;
        var attacks = 0;
        var jumps = 0;
        for (var tick = 0; tick < 64 * 5; tick++)
        {
            host.Tick();
            // Events carry the base id, which is the base index plus one, so 2 is the bot base.
            attacks += world._attackEvents.Count(e => e._playerId == 2);
            jumps += world._moveEvents.Count(e => e.Jump && e.HellmetId == botId);
        }

        Assert.True(attacks > 0);
        Assert.True(Worlds.At(host, 0)._health < 100);
        // The attack hop is checked on ticks 0 and 256 and jumps at most once each; its cooldown
        // is no jump of its own.
        Assert.InRange(jumps, 0, 2);
    }

    [Fact]
    public void FollowerCatchesUpWithItsPlayer()
    {
        var host = new MatchHost(Worlds.Flat(startHellmets: 3));
        Worlds.At(host, 0)._position = new Vector3(20.5f, 0f, 8.5f);
        // The follower must start more than 10 units away, or the catch-up check below proves
        // nothing.
        Assert.True(FlatDistance(Worlds.At(host, 0), Worlds.At(host, 0, 1)) > 10f);

        Worlds.Run(host, 64 * 4);

        Assert.InRange(FlatDistance(Worlds.At(host, 0), Worlds.At(host, 0, 1)), 0f, 5f);

        // Two followers whose ways to their formation places cross share path cells: neither may
        // circle the shared cell for ever.
        Worlds.At(host, 0)._position = new Vector3(15.5f, 0f, 4.5f);
        // Both followers start at z 19.5, one cell either side of the player's x of 15.5 while the
        // player is at z 4.5. Their routes south to the formation places must therefore meet.
        Worlds.At(host, 0, 1)._position = new Vector3(14.5f, 0f, 19.5f);
        Worlds.At(host, 0, 2)._position = new Vector3(16.5f, 0f, 19.5f);

        Worlds.Run(host, 64 * 6);

        Assert.InRange(FlatDistance(Worlds.At(host, 0), Worlds.At(host, 0, 1)), 0f, 5f);
        Assert.InRange(FlatDistance(Worlds.At(host, 0), Worlds.At(host, 0, 2)), 0f, 5f);
    }

    [Fact]
    public void FollowerFetchesBoxesForItsBasesOrder()
    {
        var host = new MatchHost(Worlds.Flat(startHellmets: 2));
        var world = host._world;
        Worlds.At(host, 0)._position = new Vector3(14.5f, 0f, 4.5f);
        world.SpawnBox(world.GetFreeId(), new Vector3(10.5f, 0.5f, 12.5f));
        // A single tick with _switchTask sets the player's base order to DoubleFloor. Only the
        // follower can then carry the box spawned above onto the surface.
        Worlds.Run(host, 1, new Intent { _switchTask = true, _buildOrder = BoxBuildType.DoubleFloor });

        Worlds.Run(host, 64 * 8);

        Assert.Contains(world._bases[0]._slots, id => id != 0);
    }

    [Fact]
    public void PathGoesAroundASteepRidgeAndTheWalkerGetsThere()
    {
        var worldParams = Ridge();
        worldParams._startHellmets = 2;
        var host = new MatchHost(worldParams);
        var world = host._world;
        Worlds.At(host, 0)._position = new Vector3(22.5f, 0f, 8.5f);
        // Player and follower are both at z 8.5. The straight line between x 10.5 and x 22.5 runs
        // through the ridge column at x 16, well below z 24, so only a detour reaches the player.
        Worlds.At(host, 0, 1)._position = new Vector3(10.5f, 0f, 8.5f);
        // No enemy on the way to pick a fight with.
        world.DespawnHellmet(world._bases[1]._hellmetIds[1]);
        world.DespawnHellmet(world._bases[1]._hellmetIds[0]);

        var crossedRidge = false;
        for (var tick = 0; tick < 64 * 10; tick++)
        {
            Worlds.Run(host, 1);
            var follower = Worlds.At(host, 0, 1);
            // The flag is sticky: a single tick inside the ridge band fails the test, even if the
            // follower leaves it later.
            crossedRidge |= follower._position.X is > 15f and < 17f && follower._position.Z < 25f;
        }

        Assert.False(crossedRidge);
        Assert.InRange(FlatDistance(Worlds.At(host, 0), Worlds.At(host, 0, 1)), 0f, 5f);
    }

    [Fact]
    public void PlannedPathAvoidsBlockedCellsAndFailsWithoutAWay()
    {
        var worldParams = Ridge();
        worldParams._towerPositions = [new ShortVector2(8, 20)];
        worldParams._towerOwners = [1];
        var world = new MatchHost(worldParams)._world;
        // The walker is not spawned in the world; SetPath only reads the world's path nodes and
        // writes into the walker's own AI state.
        var walker = new HellmetState { _position = new Vector3(10.5f, 0f, 8.5f) };

        HellmetStateMachine.SetPath(world, ref walker, new Vector2(22.5f, 8.5f));

        var path = walker._hellmetAi._path;
        Assert.True(walker._hellmetAi._hasPath);
        // The last path entry is the cell holding the target, (22.5, 8.5), whose index is
        // CoordToIndex(22, 8).
        Assert.Equal(world.CoordToIndex(22, 8), path[^1]);
        Assert.All(path, index => Assert.False(world._pathNodes[index]._blocked));
        // A node beyond z 24 shows that the path went round the top end of the ridge.
        Assert.Contains(path, index => world._pathNodes[index]._y > 24);

        // Steep, under a house, next to a tower, on the border.
        Assert.True(world._pathNodes[world.CoordToIndex(16, 5)]._blocked);
        Assert.True(world._pathNodes[world.CoordToIndex(4, 16)]._blocked);
        Assert.True(world._pathNodes[world.CoordToIndex(8, 20)]._blocked);
        Assert.True(world._pathNodes[world.CoordToIndex(0, 5)]._blocked);
        Assert.False(world._pathNodes[world.CoordToIndex(12, 12)]._blocked);

        // The target lies on a ridge cell, which is blocked, so no path exists and _hasPath stays
        // false.
        HellmetStateMachine.SetPath(world, ref walker, new Vector2(16.5f, 5.5f));
        Assert.False(walker._hellmetAi._hasPath);
    }

    [Fact]
    public void CombatLastsWhileAThreatOrTimerHoldsAndTheWeaponCanFire()
    {
        var worldParams = Worlds.Flat();
        worldParams._botBases = [false, true];
        var world = new MatchHost(worldParams)._world;
        // This bot has base id 2, which matches world._bases[1]. It is never spawned, so its own
        // state is the only input that changes between the calls.
        var bot = new HellmetState { _id = 99, _baseId = 2, _weaponType = WeaponType.Pistol, _ammo = 50, _health = 100 };
        bot._position = world._bases[1]._constructionSurface is var surface ? new Vector3(surface._x, 0f, surface._y) : default;

        // With no alarm timer and no enemy in sight, the bot stays out of combat.
        HellmetStateMachine.DecideTask(world, world._bases[1], ref bot, false);
        Assert.Equal(CombatState.None, bot._hellmetAi._combatState);

        bot._hellmetAi._alarmTimer = 1f;
        HellmetStateMachine.DecideTask(world, world._bases[1], ref bot, false);
        Assert.Equal(CombatState.Attacking, bot._hellmetAi._combatState);

        // Leaving combat drops the combat path, so no later task walks it.
        bot._ammo = 0;
        bot._hellmetAi._hasPath = true;
        HellmetStateMachine.DecideTask(world, world._bases[1], ref bot, false);
        Assert.Equal(CombatState.None, bot._hellmetAi._combatState);
        Assert.False(bot._hellmetAi._hasPath);

        // An enemy a squad member can see pulls the bot in without any timer.
        bot._ammo = 50;
        bot._hellmetAi._alarmTimer = 0f;
        world.GetHellmetById(world._bases[1]._hellmetIds[0], out var member);
        // The enemy is written into the hellmet array at the index that GetHellmetById returns. It
        // is placed 8 units along +X from the squad member.
        world._hellmets[world.GetHellmetById(world._bases[0]._hellmetIds[0], out _)]._position = member._position + new Vector3(8f, 0f, 0f);
        HellmetStateMachine.DecideTask(world, world._bases[1], ref bot, false);
        Assert.Equal(CombatState.Attacking, bot._hellmetAi._combatState);
    }

    [Fact]
    public void BotInATankDrivesAndFiresAtAnEnemyInRange()
    {
        var worldParams = Worlds.Flat();
        worldParams._botBases = [false, true];
        var host = new MatchHost(worldParams);
        var world = host._world;
        var tankId = world.GetFreeId();
        world.SpawnVehicle(tankId, new Vector3(20.5f, 0f, 20.5f), VehicleType.Tank);
        ref var bot = ref Worlds.At(host, 1);
        // The seat is set from both sides: the bot points at the tank, and the tank, the only
        // vehicle, points back at the bot.
        bot._vehicleId = tankId;
        world._vehicles[0]._hellmetId = bot._id;
        // The target sits at (12.5, 24.5). That is 8 units along X and 4 along Z from the tank,
        // about 8.9 away on the flat.
        Worlds.At(host, 0)._position = new Vector3(12.5f, 0f, 24.5f);

        var start = world._vehicles[0]._position;
        var fired = 0;
        for (var tick = 0; tick < 64 * 4; tick++)
        {
            host.Tick();
            fired += world._hitScanEvents.Count(e => e._sourceVehicleId == tankId);
        }

        Assert.True(fired > 0);
        Assert.True(Worlds.At(host, 0)._health < 100);
        // A changed tank position shows that the bot drove as well as fired.
        Assert.NotEqual(start, world._vehicles[0]._position);
    }
}
