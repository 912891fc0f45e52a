using System.Numerics;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a TowerState that a snapshot carries.
/// </summary>
public struct TowerModel
{
    public byte _id;
    public Vector3 _position;
    public byte _ownerId;
    public short _health;
}
