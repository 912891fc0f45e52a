using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// Which cells a walker can step to from each cell of the AI map. Built once per match and never
/// changed afterwards, so clones of a world share it.
/// </summary>
public class PathGraph
{
    private static readonly (int dx, int dy)[] s_steps =
    [
        (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)
    ];

    /// <summary>
    /// Per node index, the indices of the unblocked cells next to it, in s_steps order. A blocked
    /// cell still has its way out, so a walker standing on one can leave it.
    /// </summary>
    public readonly int[][] _neighbours;

    private PathGraph(int[][] neighbours)
    {
        _neighbours = neighbours;
    }

    /// <summary>
    /// Needs world._pathNodes. A diagonal step is only taken when both cells beside it are open,
    /// so no path cuts the corner of a blocked cell.
    /// </summary>
    public static PathGraph Build(World world)
    {
        var nodes = world._pathNodes;
        var columns = world._width - 1;
        var rows = world._height - 1;
        var neighbours = new int[nodes.Length][];
        var found = new int[s_steps.Length];

        for (var index = 0; index < nodes.Length; index++)
        {
            var count = 0;
            foreach (var (dx, dy) in s_steps)
            {
                var x = nodes[index]._x + dx;
                var y = nodes[index]._y + dy;
                if (!IsOpen(world, nodes, x, y, columns, rows))
                    continue;
                if (dx != 0 && dy != 0 &&
                    (!IsOpen(world, nodes, x, y - dy, columns, rows) || !IsOpen(world, nodes, x - dx, y, columns, rows)))
                    continue;

                found[count++] = world.CoordToIndex(x, y);
            }

            neighbours[index] = found[..count];
        }

        return new PathGraph(neighbours);
    }

    private static bool IsOpen(World world, PathNode[] nodes, int x, int y, int columns, int rows)
    {
        return x >= 0 && y >= 0 && x < columns && y < rows && !nodes[world.CoordToIndex(x, y)]._blocked;
    }
}
