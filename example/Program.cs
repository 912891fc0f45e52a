// A short match between a scripted player (base 1) and a bot (base 2), printed once a second.
using System;
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Example;

// Height samples per side; the AI map has one cell between neighbouring samples, so 39 x 39 cells.
const int Size = 40;
const int TicksPerSecond = 64;
// Gives _maxTicks = 30 * 64 = 1920 ticks below.
const int Seconds = 30;

// Flat ground with a mound whose sides rise 12 raw steps (1.5 units) per sample: too steep to stand on.
var heightMap = new byte[Size, Size];
// Raw height is 12 at the ring x or z = 16 or 24 and 60 at the centre (20, 20), so every step
// between samples, including onto the flat ground, is 12.
for (var x = 16; x <= 24; x++)
for (var z = 16; z <= 24; z++)
    heightMap[x, z] = (byte)(12 * (4 - Math.Max(Math.Abs(x - 20), Math.Abs(z - 20))) + 12);

// Entry i of each per-base array is base i + 1, so base 2 is the bot and each base owns one tower.
var host = new MatchHost(new WorldParams
{
    _playerBasePositions = [new ShortVector2(8, 8), new ShortVector2(31, 31)],
    _playerBaseHousePositions = [new ShortVector2(3, 8), new ShortVector2(36, 31)],
    _towerPositions = [new ShortVector2(14, 10), new ShortVector2(27, 35)],
    _towerOwners = [1, 2],
    _botBases = [false, true],
    _boxSpawner = [new Vector2(9, 3), new Vector2(31, 25)],
    _maxHellmetsPerPlayer = 6, _startHellmets = 2, _width = Size, _height = Size, _heightMap = heightMap,
    _maxTicks = Seconds * TicksPerSecond, _maxBoxes = 48, _maxItems = 48, _maxVehicles = 4, _maxProjectiles = 32,
    _weaponSet = WeaponSetId.Standard
}, bakeAiMap: true, TicksPerSecond);
// The host's own world, so the reads below see each tick's result.
var world = host._world;
// A client that mirrors the server through snapshot bytes.
var client = world.Clone(world._tick);

while (!world.IsTimeUp())
{
    // The tick Update runs next is world._tick + 1, since Tick increments the counter first; the
    // host clears the intent once that tick has run.
    host.SetIntent(1, ScriptedPlayer(world, world._tick + 1));
    host.Update(1f / TicksPerSecond);
    // Prints on ticks 63, 127 and so on, the last tick of each second.
    if (world._tick % TicksPerSecond != TicksPerSecond - 1)
        continue;

    Console.WriteLine($"--- tick {world._tick}");
    for (var i = 0; i < world._hellmetCount; i++)
    {
        var h = world._hellmets[i];
        Console.WriteLine($"  hellmet {h._id} base {h._baseId} at {h._position:F1} hp {h._health} {h._weaponType}" +
                          (h._carryingBoxId != 0 ? $" carries box {h._carryingBoxId}" : ""));
    }

    Console.WriteLine("  boxes: " + string.Join(" ", world._boxes.Take(world._boxCount)
        .Select(b => $"{b._id}{(b._baseId != 0 ? "@base" + b._baseId : "")}:{b._boxBuildType}({b._position.X:F1},{b._position.Y:F1},{b._position.Z:F1})")));
    Console.WriteLine($"  items: {string.Join(" ", world._items.Take(world._itemCount).Select(item => item._itemType))}" +
                      $"  projectiles: {world._projectileCount}  vehicles: {world._vehicleCount}");
    for (var i = 0; i < world._baseCount; i++)
        Console.WriteLine($"  base {world._bases[i]._id} order {world._bases[i]._boxOrderType} slots [{string.Join(",", world._bases[i]._slots)}]");

    // Round-trips the snapshot through bytes, applies it to the client, then checks that the
    // client matches it; why holds the reason when it does not.
    var bytes = host.WriteSnapshot();
    var snapshot = MatchHost.ReadSnapshot(bytes);
    client.ApplyDeltaSnapshot(snapshot);
    Console.WriteLine($"  snapshot {bytes.Length} bytes, client matches: {!client.IsDifferent(snapshot, out var why)} {why}");
}

world.TryGetMatchResult(out var winner, out var reason);
Console.WriteLine($"Match over: {reason}, winner base {winner}");
foreach (var score in world.BuildScores())
    Console.WriteLine($"  base {score._baseId}: {score._kills} kills, {score._deaths} deaths");

// Base 1's player: walks and jumps, then keeps building a DoubleFloor on its surface (slots 2 and
// 1, the south row) from the nearest free boxes, and smashes each finished build for its reward.
static Intent ScriptedPlayer(World world, int tick)
{
    // Base 1 sits at index 0.
    var playerBase = world._bases[0];
    if (playerBase._activeHellmetIndex < 0)
        return default;
    // Until the order is set, this is the only input sent.
    if (playerBase._boxOrderType == BoxBuildType.Free)
        return new Intent { _switchTask = true, _buildOrder = BoxBuildType.DoubleFloor };
    // The first 128 ticks walk east, jumping once at tick 64.
    if (tick < 2 * TicksPerSecond)
        return new Intent { _move = new Vector2(1f, 0f), _look = new Vector2(1f, 0f), _jump = tick == TicksPerSecond };

    world.GetHellmetById(playerBase._hellmetIds[playerBase._activeHellmetIndex], out var me);
    var position = new Vector2(me._position.X, me._position.Z);
    // Both slots lie in the row z 7..8; the player works on it from the south, facing +Z.
    var spot = playerBase.GetPlacementSpot(playerBase._id);
    Vector2 goal;
    var atGoal = new Intent { _look = Vector2.UnitY };
    if (me._carryingBoxId != 0)
    {
        // Vector2.Y holds Z: a spot at (8, 8) gives a goal of (8, 7). Without a spot, the goal is
        // the hellmet's own position, so it drops the box where it stands.
        goal = (spot ?? position + Vector2.UnitY) - Vector2.UnitY;
        // Carry toggles between pickup and drop, so it is pressed only on every eighth tick.
        atGoal._carry = tick % 8 == 0;
    }
    else if (spot == null)
    {
        goal = new Vector2(playerBase._constructionSurface._x, playerBase._constructionSurface._y - 1.6f);
        // Smashes only the box in slot 2, the combined build.
        atGoal._destroy = me._boxInRangeId != 0 && me._boxInRangeId == playerBase._slots[2];
    }
    else
    {
        if (world.GetClosestUnusedBox(me, out var box) == -1)
            return default;
        goal = new Vector2(box._position.X, box._position.Z);
        // In reach: press carry without moving.
        if (me._boxInRangeId == box._id)
            return new Intent { _carry = tick % 8 == 0 };
    }

    var toGoal = goal - position;
    // Fetching a box has no stop distance and walks on until the box is in reach.
    if (me._carryingBoxId != 0 || spot == null)
    {
        if (toGoal.Length() < 0.3f)
            return atGoal;
    }

    // Longer offsets are normalised; shorter ones slow the walk, so (0, 0.5) moves at half speed.
    var move = toGoal.Length() > 1f ? Vector2.Normalize(toGoal) : toGoal;
    return new Intent { _move = move, _look = toGoal };
}
