using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a BaseState that a snapshot carries.
/// </summary>
public struct BaseModel
{
    public byte _id;
    public byte _hellmetCount;
    public sbyte _activeHellmetIndex;
    public byte[] _hellmetIds;
    /// <summary>
    /// The wire always carries 8 slots.
    /// </summary>
    public byte[] _slots;
    public BoxBuildType _boxOrderType;
    public bool _isOut;
    public ushort _kills;
    public ushort _deaths;
    public short _baseHealth;
    public bool _constructionSurfaceDestroyed;
}
