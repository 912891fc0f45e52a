/*
 * Drives movement, carrying, vehicles, pickups and hellmet switching through MatchHost ticks, then
 * checks positions, velocities and the links between entities. Each test builds a match from
 * Worlds.Flat, sometimes reshapes its height map or spawns boxes, vehicles and items under ids
 * from GetFreeId, and steers hellmets with Intent values through Worlds.Run, or through SetIntent
 * followed by Tick. The expected numbers assume 64 ticks per second: a speed of 8 advances 8/64
 * per tick, and boxes first appear at tick 64.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Example;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// Jobs 1, 2, 3, 4, 9, 10 and 11, each through MatchHost as the game's server runs them.
/// </summary>
public class MotionTests
{
    /// <summary>
    /// The move is along +X with no look input, so the hellmet keeps whatever facing it already
    /// has.
    /// </summary>
    private static readonly Intent Walk = new() { _move = new Vector2(1f, 0f) };

    [Fact]
    public void MatchIsBuiltFromWorldParams()
    {
        // Four hellmets per base, two towers, and base 2 as the only bot base.
        var worldParams = Worlds.Flat(startHellmets: 4);
        worldParams._towerPositions = [new ShortVector2(4, 4), new ShortVector2(20, 20)];
        worldParams._towerOwners = [1, 2];
        worldParams._baseTeams = [0, 1];
        worldParams._botBases = [false, true];
        worldParams._weaponSet = WeaponSetId.AssaultSquad;

        var world = new MatchHost(worldParams, bakeAiMap: false)._world;

        Assert.Equal(2, world._baseCount);
        for (var i = 0; i < 2; i++)
        {
            var playerBase = world._bases[i];
            Assert.Equal(i + 1, playerBase._id);
            // Each base starts with 500 health, 8 slots and 4 hellmets, with index 0 active.
            Assert.Equal(500, playerBase._baseHealth);
            Assert.Equal(8, playerBase._slots.Length);
            Assert.Equal(4, playerBase._hellmetCount);
            Assert.Equal(0, playerBase._activeHellmetIndex);
            // Each hellmet stands 1.5 units from the construction surface on both X and Z, which
            // places the four at the diagonal corners around it.
            var surface = new Vector2(playerBase._constructionSurface._x, playerBase._constructionSurface._y);
            for (var j = 0; j < 4; j++)
            {
                world.GetHellmetById(playerBase._hellmetIds[j], out var hellmet);
                Assert.Equal(playerBase._id, hellmet._baseId);
                Assert.Equal((100, 100), (hellmet._health, hellmet._ammo));
                var offset = new Vector2(hellmet._position.X, hellmet._position.Z) - surface;
                Assert.Equal(1.5f, MathF.Abs(offset.X));
                Assert.Equal(1.5f, MathF.Abs(offset.Y));
            }
        }

        // 8 is the 2 bases times 4 hellmets each.
        Assert.Equal(8, world._hellmetCount);
        Assert.Equal(2, world._towerCount);
        Assert.Equal((byte)2, world._towers[1]._ownerId);
        Assert.True(world.AreAllied(1, 2));
        Assert.True(world.IsBot(2));
        Assert.False(world.IsBot(1));
        Assert.Same(WeaponSets.AssaultSquad, world._weaponSet);
    }

    [Fact]
    public void HellmetWalksLooksAndJumps()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var start = Worlds.At(host, 0)._position;

        // A look along +X sets yaw to a quarter turn. After one tick the speed has only reached
        // 1.875 of the 8.5 it settles at after 20 more ticks.
        Worlds.Run(host, 1, Walk with { _look = new Vector2(1f, 0f) });
        Assert.Equal(1.875f, Worlds.At(host, 0)._linearVelocity.X, 3);
        Assert.Equal(MathF.PI / 2f, Worlds.At(host, 0)._yaw, 4);

        // After 21 ticks of walking on +X, Z and Y are unchanged, so the walk neither drifts
        // sideways nor leaves the ground.
        Worlds.Run(host, 20, Walk);
        var walking = Worlds.At(host, 0);
        Assert.Equal(8.5f, walking._linearVelocity.X, 3);
        Assert.True(walking._position.X > start.X + 2f);
        Assert.Equal(start.Z, walking._position.Z, 3);
        Assert.Equal(0f, walking._position.Y, 3);

        var peak = 0f;
        // After the first tick the vertical speed is the jump speed 12 less one tick of gravity
        // 25, that is 12 - 25/64 = 11.61. The expected peak is 12² / (2 * 25) = 2.88, inside the
        // 2.6 to 3 window.
        Worlds.Run(host, 1, new Intent { _jump = true });
        Assert.Equal(12f - 25f / 64f, Worlds.At(host, 0)._linearVelocity.Y, 3);
        for (var i = 0; i < 40; i++)
        {
            Worlds.Run(host, 1, new Intent { _jump = true });
            peak = MathF.Max(peak, Worlds.At(host, 0)._position.Y);
        }

        Assert.InRange(peak, 2.6f, 3f);
        // 40 idle ticks bring the hellmet back down to the ground.
        Worlds.Run(host, 40);
        Assert.Equal(0f, Worlds.At(host, 0)._position.Y, 3);
        Assert.True(Worlds.At(host, 0)._isGrounded);
    }

    [Fact]
    public void HellmetStopsAtTheBorderAndIsPushedOutOfBodies()
    {
        var host = new MatchHost(Worlds.Flat(startHellmets: 2), bakeAiMap: false);
        var world = host._world;

        // Hellmet 2 of base 1 stands 3 units to +X of hellmet 1: walking into it stops short.
        Worlds.Run(host, 64, Walk);
        var gap = Worlds.At(host, 0, 1)._position - Worlds.At(host, 0)._position;
        Assert.InRange(new Vector2(gap.X, gap.Z).Length(), 0.9f, 1.2f);

        // A box in the path of base 2's hellmet.
        Worlds.At(host, 1)._position = new Vector3(20.5f, 0f, 20.5f);
        world.SpawnBox(world.GetFreeId(), new Vector3(22.5f, 0.5f, 20.5f));
        for (var i = 0; i < 64; i++)
        {
            // SetIntent with 2 drives base 2's active hellmet; Worlds.Run is used for base 1.
            host.SetIntent(2, Walk);
            host.Tick();
        }

        Assert.InRange(Worlds.At(host, 1)._position.X, 21.4f, 21.6f);

        // The map border, one unit in from the edge.
        Worlds.At(host, 0)._position = new Vector3(28f, 0f, 4f);
        Worlds.Run(host, 64, Walk);
        Assert.InRange(Worlds.At(host, 0)._position.X, 30.9f, 31f);

        // Walking west along two adjacent boxes at contact distance passes the row's corner and
        // the seam between them.
        host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        world = host._world;
        world.SpawnBox(world.GetFreeId(), new Vector3(10.5f, 0.5f, 12.5f));
        world.SpawnBox(world.GetFreeId(), new Vector3(11.5f, 0.5f, 12.5f));
        // The hellmet starts at z 13.5, in contact with the row of boxes whose faces lie at z 13.
        Worlds.At(host, 0)._position = new Vector3(14f, 0f, 13.5f);
        Worlds.Run(host, 48, new Intent { _move = -Vector2.UnitX, _look = -Vector2.UnitX });
        // Passing x 9 while keeping the full -8.5 speed shows that the corner and the seam between
        // the two boxes neither stopped nor slowed it.
        Assert.True(Worlds.At(host, 0)._position.X < 9f, Worlds.At(host, 0)._position.ToString());
        Assert.Equal(-8.5f, Worlds.At(host, 0)._linearVelocity.X, 3);
    }

    [Fact]
    public void HellmetSlidesDownASteepTile()
    {
        var worldParams = Worlds.Flat();
        // A ramp rising 12 raw steps (1.5 units) per sample along +X from x 16 on.
        for (var x = 16; x < 32; x++)
        for (var z = 0; z < 32; z++)
            worldParams._heightMap[x, z] = (byte)Math.Min(255, (x - 15) * 12);

        var host = new MatchHost(worldParams, bakeAiMap: false);
        // The hellmet is placed on the ramp, at the map height found at x 18.5.
        Worlds.At(host, 0)._position = new Vector3(18.5f, host._world.GetMapHeight(18.5f, 4.5f), 4.5f);

        Worlds.Run(host, 32);

        var hellmet = Worlds.At(host, 0);
        Assert.True(hellmet._position.X < 17.5f, hellmet._position.ToString());
        // Either it is still sliding toward -X or it has already come down off the ramp.
        Assert.True(hellmet._externalVelocity.X < 0f || hellmet._position.X < 16.5f);

        // Walking up into the steep tile stops at its edge instead of climbing onto it.
        Worlds.At(host, 0)._position = new Vector3(13.5f, 0f, 4.5f);
        for (var tick = 0; tick < 32; tick++)
        {
            Worlds.Run(host, 1, new Intent { _move = Vector2.UnitX, _look = Vector2.UnitX });
            Assert.Equal(0f, Worlds.At(host, 0)._position.Y);
        }
    }

    [Fact]
    public void BoxesSpawnEachSecondAndComeToRestOnACell()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;

        // No box exists for 63 ticks; tick 64 spawns two of them at height 10.
        Worlds.Run(host, 63);
        Assert.Equal(0, world._boxCount);
        Worlds.Run(host, 1);
        Assert.Equal(2, world._boxCount);
        Assert.Equal(10f, world._boxes[0]._position.Y);

        // After 60 more ticks each box rests at y 0.5 on a cell centre, with _maxRebounceHeight
        // set to -1 and grounded.
        Worlds.Run(host, 60);
        for (var i = 0; i < 2; i++)
        {
            var box = world._boxes[i];
            Assert.Equal(0.5f, box._position.Y);
            Assert.Equal(0.5f, box._position.X - MathF.Floor(box._position.X));
            Assert.Equal(0.5f, box._position.Z - MathF.Floor(box._position.Z));
            Assert.Equal(-1, box._maxRebounceHeight);
            Assert.True(box._isGrounded);
        }

        // The first box lands within 6 units of the first spawner point.
        var spawner = world._boxSpawner[0];
        Assert.True(Vector2.Distance(spawner, new Vector2(world._boxes[0]._position.X, world._boxes[0]._position.Z)) < 6f);
    }

    [Fact]
    public void BoxIsPickedUpCarriedDroppedAheadAndThrownInTheAir()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;
        // The hellmet at (6.5, 6.5) faces +Z; the box lies right in front of it.
        var boxId = world.GetFreeId();
        world.SpawnBox(boxId, new Vector3(6.5f, 0.5f, 7.5f));
        // Two ticks run before the carry intent.
        Worlds.Run(host, 2);

        // Picking the box up links both ways: the hellmet's _carryingBoxId and the box's
        // _hellmetId.
        Worlds.Run(host, 1, new Intent { _carry = true });
        Assert.Equal(boxId, Worlds.At(host, 0)._carryingBoxId);
        world.GetBoxById(boxId, out var carried);
        Assert.Equal(Worlds.At(host, 0)._id, carried._hellmetId);

        // Walk to +X, facing +X, then drop: the box lands on the cell one ahead.
        Worlds.Run(host, 16, Walk with { _look = new Vector2(1f, 0f) });
        // 30 idle ticks let the hellmet come to a stop before the drop.
        Worlds.Run(host, 30);
        var hellmet = Worlds.At(host, 0);
        Worlds.Run(host, 1, new Intent { _carry = true });
        world.GetBoxById(boxId, out var dropped);
        Assert.Equal(0, Worlds.At(host, 0)._carryingBoxId);
        Assert.Equal(0, dropped._hellmetId);
        // The drop cell is floor(x + 1) + 0.5 on X, one cell ahead on +X, and the hellmet's own
        // cell on Z.
        Assert.Equal(MathF.Floor(hellmet._position.X + 1f) + 0.5f, dropped._position.X);
        Assert.Equal(MathF.Floor(hellmet._position.Z) + 0.5f, dropped._position.Z);
        Assert.Equal(0.5f, dropped._position.Y);

        // Pick it up again and drop it mid-jump: it is thrown forward and up.
        Worlds.Run(host, 1, new Intent { _carry = true });
        Assert.Equal(boxId, Worlds.At(host, 0)._carryingBoxId);
        // Three jump ticks get the hellmet airborne; dropping on the fourth throws the box with
        // more than 2 upward and at least 2 forward (+X) velocity.
        Worlds.Run(host, 3, new Intent { _jump = true });
        Worlds.Run(host, 1, new Intent { _jump = true, _carry = true });
        world.GetBoxById(boxId, out var thrown);
        Assert.True(thrown._linearVelocity.Y > 2f);
        Assert.True(thrown._linearVelocity.X >= 2f);
    }

    [Fact]
    public void BoxDroppedOnAnotherBoxRebouncesToAFreeCell()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;
        var carriedId = world.GetFreeId();
        world.SpawnBox(carriedId, new Vector3(6.5f, 0.5f, 7.5f));
        Worlds.Run(host, 2);
        Worlds.Run(host, 1, new Intent { _carry = true });

        // Once it is picked up, another box takes the cell the drop lands on.
        world.SpawnBox(world.GetFreeId(), new Vector3(6.5f, 0.5f, 7.5f));
        // The carried box is set down over (6.5, 7.5) even though another box already occupies
        // that cell.
        Worlds.Run(host, 2);
        Worlds.Run(host, 1, new Intent { _carry = true });
        world.GetBoxById(carriedId, out var onTop);
        Assert.Equal(new Vector2(6.5f, 7.5f), new Vector2(onTop._position.X, onTop._position.Z));

        // After 160 ticks it has settled on a different cell within 7 units, at rest at y 0.5.
        Worlds.Run(host, 160);
        world.GetBoxById(carriedId, out var rebounced);
        var cell = new Vector2(rebounced._position.X, rebounced._position.Z);
        Assert.NotEqual(new Vector2(6.5f, 7.5f), cell);
        Assert.Equal(0.5f, rebounced._position.Y);
        Assert.Equal(0.5f, rebounced._position.X - MathF.Floor(rebounced._position.X));
        Assert.Equal(-1, rebounced._maxRebounceHeight);
        Assert.True(Vector2.Distance(cell, new Vector2(6.5f, 7.5f)) < 7f);
    }

    [Fact]
    public void VehicleIsEnteredDrivenSteeredAndLeft()
    {
        var host = new MatchHost(Worlds.Flat(startHellmets: 2), bakeAiMap: false);
        var world = host._world;
        var vehicleId = world.GetFreeId();
        world.SpawnVehicle(vehicleId, new Vector3(6.5f, 0f, 8.5f), VehicleType.Tank);
        // The teammate is seated by hand, setting both sides of the link, so the test can check
        // its eviction.
        ref var teammate = ref Worlds.At(host, 0, 1);
        teammate._vehicleId = vehicleId;
        world._vehicles[0]._hellmetId = teammate._id;

        // The 96-tick enter delay, which also keeps the teammate seated; then it is evicted.
        Worlds.Run(host, 1, new Intent { _action = true });
        world.GetVehicleById(vehicleId, out var waiting);
        // The first action tick changes nothing: the player stays outside and the teammate stays
        // seated.
        Assert.Equal((0, vehicleId, teammate._id), (Worlds.At(host, 0)._vehicleId, teammate._vehicleId, waiting._hellmetId));
        Worlds.Run(host, 96);
        Worlds.Run(host, 1, new Intent { _action = true });
        Assert.Equal((vehicleId, 0), (Worlds.At(host, 0)._vehicleId, teammate._vehicleId));

        // 32 ticks forward at 8 units per second move the tank 32 * 8 / 64 = 4 units, from z 8.5
        // to 12.5.
        Worlds.Run(host, 32, new Intent { _move = new Vector2(0f, 1f) });
        world.GetVehicleById(vehicleId, out var driven);
        Assert.Equal(8.5f + 32 * 8f / 64f, driven._position.Z, 2);
        // The seat follows the chassis one tick late: hellmets are simulated before vehicles.
        Assert.Equal(driven._position.Z - 8f / 64f, Worlds.At(host, 0)._position.Z, 3);

        // 32 ticks of +X input turn the hull base to 30.
        Worlds.Run(host, 32, new Intent { _move = new Vector2(1f, 0f) });
        world.GetVehicleById(vehicleId, out var steered);
        Assert.Equal(30f, steered._rotationBottom, 2);

        // Leaving the tank clears both the hellmet's and the vehicle's side of the link.
        Worlds.Run(host, 1, new Intent { _action = true });
        world.GetVehicleById(vehicleId, out var left);
        Assert.Equal(0, Worlds.At(host, 0)._vehicleId);
        Assert.Equal(0, left._hellmetId);
    }

    [Fact]
    public void MovingVehicleTowsBoxesAndCrushesHellmetsOnFoot()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;
        var vehicleId = world.GetFreeId();
        // The tank is at z 8.5 with a box in its path at 12.5. The player stands behind it at 6.5
        // and the enemy ahead at 17.
        world.SpawnVehicle(vehicleId, new Vector3(12.5f, 0f, 8.5f), VehicleType.Tank);
        var boxId = world.GetFreeId();
        world.SpawnBox(boxId, new Vector3(12.5f, 0.5f, 12.5f));
        Worlds.At(host, 0)._position = new Vector3(12.5f, 0f, 6.5f);
        Worlds.At(host, 1)._position = new Vector3(12.5f, 0f, 17f);
        Worlds.Run(host, 97);
        Worlds.Run(host, 1, new Intent { _action = true });

        // 64 ticks at 8 units per second bring the tank 8 units forward, to z 16.5.
        Worlds.Run(host, 64, new Intent { _move = new Vector2(0f, 1f) });

        world.GetVehicleById(vehicleId, out var vehicle);
        Assert.Equal(16.5f, vehicle._position.Z, 3);
        // The box becomes towed box 0 and trails 2.3 units behind the hull centre. The enemy,
        // which stood on foot in the tank's path, is crushed.
        Assert.Equal(boxId, vehicle._towedBoxId0);
        world.GetBoxById(boxId, out var towed);
        Assert.Equal(vehicle._position.Z - 2.3f, towed._position.Z, 3);
        Assert.True(Worlds.At(host, 1)._isCrushed);
    }

    [Fact]
    public void ItemsApplyWhenWalkedOntoAndWeaponsOnlyByRank()
    {
        var host = new MatchHost(Worlds.Flat(), bakeAiMap: false);
        var world = host._world;
        ref var hellmet = ref Worlds.At(host, 0);
        hellmet._health = 50;
        hellmet._ammo = 10;
        // Items appear half a unit above the hellmet, so each is picked up on the tick after it
        // spawns.
        var at = hellmet._position + new Vector3(0f, 0.5f, 0f);

        // Spawns one item, runs one tick, and returns its id so the test can look it up later.
        byte Drop(ItemType type)
        {
            var id = world.GetFreeId();
            world.SpawnItem(id, at, type);
            Worlds.Run(host, 1);
            return id;
        }

        // Ammo raises 10 to 30 and SimpleHealth raises 50 to 70. BigHeart brings 70 to 100.
        Drop(ItemType.Ammo);
        Assert.Equal(30, Worlds.At(host, 0)._ammo);
        Drop(ItemType.SimpleHealth);
        Assert.Equal(70, Worlds.At(host, 0)._health);
        Drop(ItemType.BigHeart);
        Assert.Equal(100, Worlds.At(host, 0)._health);
        Drop(ItemType.Bazooka);
        Assert.Equal(WeaponType.Bazooka, Worlds.At(host, 0)._weaponType);
        // Holding the bazooka, the hellmet leaves the pistol lying on the ground. It is the only
        // item remaining, so every earlier pickup was used up.
        var pistol = Drop(ItemType.Pistol);
        Assert.Equal(WeaponType.Bazooka, Worlds.At(host, 0)._weaponType);
        Assert.NotEqual(-1, world.GetItemById(pistol, out _));
        Assert.Equal(1, world._itemCount);
    }

    [Fact]
    public void SwitchHellmetHandsControlToTheNextOne()
    {
        var host = new MatchHost(Worlds.Flat(startHellmets: 2), bakeAiMap: false);
        var first = Worlds.At(host, 0)._position;
        var second = Worlds.At(host, 0, 1)._position;

        // Switching makes index 1 the active hellmet, so the following move intents drive the
        // second one.
        Worlds.Run(host, 1, new Intent { _switchHellmet = true });
        Assert.Equal(1, host._world._bases[0]._activeHellmetIndex);

        // Moving along -Z for 16 ticks carries the second hellmet more than a unit, while the
        // first stays exactly where it stood.
        Worlds.Run(host, 16, new Intent { _move = new Vector2(0f, -1f) });
        Assert.Equal(first, Worlds.At(host, 0)._position);
        Assert.True(Worlds.At(host, 0, 1)._position.Z < second.Z - 1f);
    }
}
