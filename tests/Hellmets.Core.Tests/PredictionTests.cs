/*
 * Drives a server MatchHost through Worlds.Run and checks a client World built from it by cloning
 * or copying. The client is brought into line through serialized snapshot bytes (WriteSnapshot,
 * then ReadSnapshot), then ApplyDeltaSnapshot, ApplyUnpredicted or ConfirmPredictedSpawns, and
 * IsDifferent judges the result by the DivergenceReason it reports. PlayedMatch is the shared
 * set-up, and its client copy is taken before the later spawns so that a delta has something to
 * add. The last two tests pace a TickDriver through Update, SetRunning, DriftTick and ResetTick,
 * and read its counters.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using Hellmets.Core.Simulation;
using Hellmets.Example;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// Jobs 15 and 16: snapshots, a predicting client, tick pacing.
/// </summary>
public class PredictionTests
{
    /// <summary>
    /// A few seconds of a match with a bot, a tank and a bazooka rocket in flight.
    /// </summary>
    private static (MatchHost host, World clientStart) PlayedMatch()
    {
        // Two starting hellmets per base so a follower exists in roster place 1; base index 1 is a
        // bot and is given the single tower.
        var worldParams = Worlds.Flat(startHellmets: 2);
        worldParams._botBases = [false, true];
        worldParams._towerPositions = [new ShortVector2(4, 26)];
        worldParams._towerOwners = [1];
        var host = new MatchHost(worldParams);
        // The client copy is taken here, before the tank and the bazooka are added, so a later
        // delta snapshot carries entities the client does not have yet.
        var clientStart = host._world.Clone(host._world._tick);
        var world = host._world;
        world.SpawnVehicle(world.GetFreeId(), new Vector3(12.5f, 0f, 12.5f), VehicleType.Tank);
        // Gives base 0's active hellmet a bazooka so the attack intent below can launch a rocket.
        world._hellmets[world.GetHellmetById(world._bases[0]._hellmetIds[0], out _)]._weaponType = WeaponType.Bazooka;

        // 192 ticks of steady movement, then one attacking tick looking along +X, then two idle
        // ticks, after which exactly one projectile must be in flight.
        Worlds.Run(host, 64 * 3, new Intent { _move = new Vector2(0.3f, 0.2f) });
        Worlds.Run(host, 1, new Intent { _attack = true, _look = new Vector2(1f, 0f) });
        Worlds.Run(host, 2);
        Assert.Equal(1, world._projectileCount);
        return (host, clientStart);
    }

    [Fact]
    public void ClientThatAppliesTheServersSnapshotBytesMatchesIt()
    {
        var (host, client) = PlayedMatch();
        var server = host._world;
        Assert.True(server._boxCount > 0);
        // A world compared with its own fresh snapshot must show no divergence, or the later
        // checks would prove nothing.
        Assert.False(server.IsDifferent(server.CreateSnapshot()));

        // Going through WriteSnapshot and ReadSnapshot tests the bytes a client would receive, not
        // the in-memory snapshot.
        var snapshot = MatchHost.ReadSnapshot(host.WriteSnapshot());
        client.ApplyDeltaSnapshot(snapshot);

        Assert.False(client.IsDifferent(snapshot, out var reason), reason.ToString());
        // The tank was spawned after the clone, so finding it on the client shows that the delta
        // added a missing entity.
        Assert.Equal(VehicleType.Tank, client._vehicles[0]._type);

        // CopyFrom is checked on its own as well: the state must match, and the tick must come
        // across too.
        client.CopyFrom(server, server._tick);
        Assert.False(client.IsDifferent(server.CreateSnapshot(), out reason), reason.ToString());
        Assert.Equal(server._tick, client._tick);
    }

    [Fact]
    public void ApplyUnpredictedKeepsTheLocalPlayersHellmetAndMirrorsTheRest()
    {
        var (host, client) = PlayedMatch();
        var server = host._world;
        client.CopyFrom(server, server._tick);
        var playerIndex = client.GetHellmetById(client._bases[0]._hellmetIds[0], out var player);
        var followerIndex = client.GetHellmetById(client._bases[0]._hellmetIds[1], out _);
        // The player and the follower are both pushed 0.5 along X, so the asserts can tell which
        // of them the snapshot overwrote.
        var predicted = player._position + new Vector3(0.5f, 0f, 0f);
        client._hellmets[playerIndex]._position = predicted;
        client._hellmets[followerIndex]._position += new Vector3(0.5f, 0f, 0f);

        Worlds.Run(host, 4);
        var snapshot = MatchHost.ReadSnapshot(host.WriteSnapshot());
        // With 1, the same id Worlds.Run feeds input to, the predicted player position must
        // survive while the follower and base 1 take the server's values.
        client.ApplyUnpredicted(snapshot, 1);

        Assert.Equal(predicted, client._hellmets[playerIndex]._position);
        Assert.Equal(snapshot._hellmetModels[followerIndex]._position, client._hellmets[followerIndex]._position);
        Assert.False(client._bases[1].IsDifferent(snapshot._baseModels[1]));
    }

    [Fact]
    public void PredictedProjectileAdoptsTheServersId()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var server = host._world;
        server._hellmets[0]._weaponType = WeaponType.Bazooka;
        // 130 ticks pass before the clone; the client then predicts the rocket that the next
        // tick's attack creates.
        Worlds.Run(host, 130);
        var client = server.Clone(server._tick);

        Worlds.Run(host, 1, new Intent { _attack = true });
        var served = server._projectiles[0];
        // The client spawns its own rocket with id 0, tagged with the server tick after the
        // attack, owner 1 and prediction id 1; ConfirmPredictedSpawns must match it to the served
        // rocket and take over that id.
        client.SpawnProjectile(0, served._position, served._linearVelocity, ProjectileType.Rocket,
            new PredictionId { _tick = server._tick, _ownerId = 1, _predictionId = 1 }, 1, false);

        var snapshot = MatchHost.ReadSnapshot(host.WriteSnapshot());
        client.ConfirmPredictedSpawns(snapshot);

        // Id 0 is what the client used, so a nonzero served id shows that the adoption really
        // changed the id.
        Assert.NotEqual(0, served._id);
        Assert.Equal(served._id, client._projectiles[0]._id);
    }

    [Fact]
    public void IsDifferentNamesTheFirstKindOfMismatch()
    {
        var worldParams = Worlds.Flat();
        var world = new MatchHost(worldParams, bakeAiMap: false)._world;
        var boxId = world.GetFreeId();
        world.SpawnBox(boxId, new Vector3(3.5f, 0.5f, 3.5f));
        var itemId = world.GetFreeId();
        world.SpawnItem(itemId, new Vector3(5.5f, 0.5f, 5.5f), ItemType.Ammo);
        var vehicleId = world.GetFreeId();
        world.SpawnVehicle(vehicleId, new Vector3(14.5f, 0f, 14.5f), VehicleType.Tank);
        var projectileId = world.GetFreeId();
        world.SpawnProjectile(projectileId, new Vector3(6f, 1f, 6f), Vector3.UnitX, ProjectileType.Rocket,
            new PredictionId { _ownerId = 1, _predictionId = 1 }, 1, false);
        // saved is the baseline restored before each case, so every change is measured alone.
        var saved = world.Clone(world._tick);

        // Each case makes exactly one change; in the first, a spawn with id 0, the comparison is
        // expected to stay at None.
        var cases = new List<(DivergenceReason, Action<World>)>
        {
            (DivergenceReason.None, w => w.SpawnProjectile(0, Vector3.One, Vector3.UnitX, ProjectileType.Rocket, default, 1, false)),
            (DivergenceReason.BaseCount, w => w._baseCount--),
            (DivergenceReason.BoxCount, w => w.DespawnBox(boxId)),
            (DivergenceReason.HellmetCount, w => w._hellmetCount--),
            (DivergenceReason.ItemCount, w => w.DespawnItem(itemId)),
            (DivergenceReason.VehicleCount, w => w.DespawnVehicle(vehicleId)),
            (DivergenceReason.TowerCount, w => w._towerCount++),
            (DivergenceReason.ProjectileCount, w => w.DespawnProjectile(projectileId)),
            (DivergenceReason.Events, w => w._meleeEvents.Add(new MeleeEvent { _hellmetId = 1 })),
            (DivergenceReason.BaseState, w => w._bases[1]._kills++),
            (DivergenceReason.BoxState, w => w._boxes[0]._position.Y += 1f),
            (DivergenceReason.HellmetState, w => w._hellmets[1]._position.X += 1f),
            (DivergenceReason.ItemState, w => w._items[0]._itemType = ItemType.BigHeart),
            (DivergenceReason.VehicleState, w => w._vehicles[0]._health -= 1),
            (DivergenceReason.ProjectileState, w => w._projectiles[0]._position.Z += 1f),
        };

        foreach (var (expected, change) in cases)
        {
            // Restore, then snapshot, then change: only the change can make the world differ from
            // the snapshot.
            world.CopyFrom(saved, saved._tick);
            var snapshot = world.CreateSnapshot();
            change(world);
            // The bool result is ignored; only the reported reason is checked.
            world.IsDifferent(snapshot, out var reason);
            Assert.Equal(expected, reason);
        }

        // A tower only differs through its own state here, since Flat has none: give it one.
        worldParams._towerPositions = [new ShortVector2(20, 20)];
        // Built directly as a World rather than through MatchHost, since only its tower state is
        // needed.
        var withTower = new World(worldParams);
        var towerSnapshot = withTower.CreateSnapshot();
        withTower._towers[0]._health -= 1;
        withTower.IsDifferent(towerSnapshot, out var towerReason);
        Assert.Equal(DivergenceReason.TowerState, towerReason);
    }

    [Fact]
    public void TickDriverFiresAtItsRateOnlyWhileRunningAndCapsCatchUp()
    {
        // At 64 ticks per second, 0.05 s is 3.2 ticks: three fire (0, 1, 2) and 0.2 of a tick
        // carries over.
        var driver = new TickDriver(64);
        var fired = new List<int>();
        driver.OnTick += (tick, delta) =>
        {
            fired.Add(tick);
            Assert.Equal(1f / 64f, delta);
        };

        // While stopped, time passes but nothing fires.
        driver.Update(0.05f);
        Assert.Empty(fired);

        driver.SetRunning(true);
        driver.Update(0.05f);
        Assert.Equal([0, 1, 2], fired);

        // A one-second stall fires four ticks and drops the rest.
        fired.Clear();
        // One second adds 64 ticks to the 0.2 carried over; four fire, the other 60 are dropped,
        // and the overflow is counted once.
        driver.Update(1f);
        Assert.Equal([3, 4, 5, 6], fired);
        Assert.Equal(1, driver.CatchUpOverflowCount);
        Assert.Equal(60, driver.DroppedCatchUpTicks);
    }

    [Fact]
    public void DriftTickJumpsOnFirstSyncAndLargeGapsAndOtherwiseNudgesTheRate()
    {
        var driver = new TickDriver(64);
        var ticks = 0;
        driver.OnTick += (_, _) => ticks++;
        driver.SetRunning(true);
        var delta = 1f / 64f;

        // rtt 0.1 s: half of it is 3.2 ticks, so the client runs round(3.2) + ceil(3.2) + 3 = 10 ahead.
        driver.DriftTick(100, 0.1f);
        // The first sync jumps straight to 110, yet HardResyncCount stays 0, so this initial jump
        // is not counted as a resync.
        Assert.Equal(110, driver.CurrentTick);
        Assert.Equal(0, driver.HardResyncCount);

        // Five behind: ticks 2% shorter, so 99% of a tick already fires one.
        driver.DriftTick(105, 0.1f);
        driver.Update(delta * 0.99f);
        Assert.Equal(1, ticks);
        Assert.Equal(111, driver.CurrentTick);

        // Five ahead: ticks 2% longer, so 101% of a tick (with the 1% left over) does not.
        driver.ResetTick(111);
        // Server tick 96 gives a target of 106 against the reset 111.
        driver.DriftTick(96, 0.1f);
        driver.Update(delta * 1.01f);
        Assert.Equal(1, ticks);

        // Within one tick: the nominal length again.
        driver.ResetTick(111);
        // Server tick 101 gives a target of 111, the same tick the reset set.
        driver.DriftTick(101, 0.1f);
        driver.Update(delta);
        Assert.Equal(2, ticks);

        // A target of 210 is about a hundred ticks from the client, far past any nudge, so the
        // driver jumps and counts one hard resync.
        driver.DriftTick(200, 0.1f);
        Assert.Equal(210, driver.CurrentTick);
        Assert.Equal(1, driver.HardResyncCount);
    }
}
