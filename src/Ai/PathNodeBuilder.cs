using System;
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// Bakes the AI map: one node per grid cell between height samples.
/// </summary>
public static class PathNodeBuilder
{
    /// <summary>
    /// A tower pushes walkers out to its radius of 1.5 plus their own 0.5 (Simulation's colliders),
    /// so cells whose centre lies closer than that are blocked.
    /// </summary>
    private const float TowerClearance = 2f;

    /// <summary>
    /// A cell is blocked when it is too steep to stand on, covered by a standing house, inside a
    /// tower's clearance, or outside the area [1, width - 1) x [1, height - 1) that the movement
    /// code keeps bodies in.
    /// </summary>
    public static PathNode[] Build(World world)
    {
        var nodes = new PathNode[(world._width - 1) * (world._height - 1)];
        for (var y = 0; y < world._height - 1; y++)
        for (var x = 0; x < world._width - 1; x++)
        {
            nodes[world.CoordToIndex(x, y)] = new PathNode
            {
                _x = x,
                _y = y,
                _height = world.GetMapHeight(x + 0.5f, y + 0.5f),
                _blocked = x < 1 || y < 1 || world.GetIsTooSteep(x, y) || world.IsCellCoveredByHouse(x, y) ||
                           IsNearTower(world, x + 0.5f, y + 0.5f)
            };
        }

        return nodes;
    }

    private static bool IsNearTower(World world, float x, float z)
    {
        for (var i = 0; i < world._towerCount; i++)
        {
            var dx = world._towers[i]._position.X - x;
            var dz = world._towers[i]._position.Z - z;
            if (dx * dx + dz * dz < TowerClearance * TowerClearance)
                return true;
        }

        return false;
    }
}
