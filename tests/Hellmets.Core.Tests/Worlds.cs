using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Example;

namespace Hellmets.Core.Tests;

/// <summary>
/// Match set-ups for the tests: a flat 32x32 map, base 1 at (8, 8) and base 2 at (24, 24), houses
/// and spawners off to the side, no towers unless asked.
/// </summary>
internal static class Worlds
{
    public static WorldParams Flat(byte startHellmets = 1, byte rawHeight = 0)
    {
        var heightMap = new byte[32, 32];
        for (var x = 0; x < 32; x++)
        for (var z = 0; z < 32; z++)
            heightMap[x, z] = rawHeight;

        return new WorldParams
        {
            _playerBasePositions = [new ShortVector2(8, 8), new ShortVector2(24, 24)],
            _playerBaseHousePositions = [new ShortVector2(4, 16), new ShortVector2(28, 16)],
            _maxHellmetsPerPlayer = 6,
            _width = 32,
            _height = 32,
            _startHellmets = startHellmets,
            _boxSpawner = [new Vector2(8, 14), new Vector2(24, 18)],
            _heightMap = heightMap,
            _weaponSet = WeaponSetId.Standard,
            _maxBoxes = 32,
            _maxItems = 32,
            _maxVehicles = 4,
            _maxProjectiles = 16
        };
    }

    /// <summary>
    /// A hellmet of a base by its place in the base's roster; roster place 0 is the active one
    /// until a switch.
    /// </summary>
    public static ref HellmetState At(MatchHost host, int baseIndex, int rosterIndex = 0)
    {
        var world = host._world;
        var index = world.GetHellmetById(world._bases[baseIndex]._hellmetIds[rosterIndex], out _);
        return ref world._hellmets[index];
    }

    /// <summary>
    /// Runs ticks with the same input for base 1 each tick.
    /// </summary>
    public static void Run(MatchHost host, int ticks, Intent intent = default)
    {
        for (var i = 0; i < ticks; i++)
        {
            host.SetIntent(1, intent);
            host.Tick();
        }
    }
}
