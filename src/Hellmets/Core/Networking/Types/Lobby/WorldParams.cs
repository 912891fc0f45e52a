using System.Numerics;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Lobby;

/// <summary>
/// What a World is built from. Base ids are 1-based: entry i of each per-base array belongs to base
/// i + 1.
/// </summary>
public class WorldParams
{
    public ShortVector2[] _playerBasePositions;
    public ShortVector2[] _playerBaseHousePositions;
    public int _maxHellmetsPerPlayer;
    public int _width;
    public int _height;
    /// <summary>
    /// At most four: World has only four starting spots around a base.
    /// </summary>
    public byte _startHellmets;
    public Vector2[] _boxSpawner;
    /// <summary>
    /// 0 means no time limit.
    /// </summary>
    public int _maxTicks;
    /// <summary>
    /// Raw height samples, indexed [x, z]; one height unit is 8 raw steps.
    /// </summary>
    public byte[,] _heightMap;
    /// <summary>
    /// May be null; World then draws the terrain from _heightMap.
    /// </summary>
    public byte[,] _visualHeightMap;
    public WeaponSetId _weaponSet;
    public bool _friendlyFire;
    /// <summary>
    /// May be null or short; a base without an entry (or with 0) forms its own team.
    /// </summary>
    public byte[] _baseTeams;
    /// <summary>
    /// May be null or short; a base without an entry is played by a human.
    /// </summary>
    public bool[] _botBases;
    public int _maxBoxes;
    public int _maxItems;
    public int _maxVehicles;
    public int _maxProjectiles;
    /// <summary>
    /// May be null: no towers.
    /// </summary>
    public ShortVector2[] _towerPositions;
    public byte[] _towerOwners;
}
