namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// One grid cell of the AI map, at index World.CoordToIndex(_x, _y).
/// </summary>
public struct PathNode
{
    public int _x;
    public int _y;
    /// <summary>
    /// Terrain height at the cell centre.
    /// </summary>
    public float _height;
    public bool _blocked;
}
