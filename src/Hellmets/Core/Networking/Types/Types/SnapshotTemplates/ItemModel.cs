using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of an ItemState that a snapshot carries.
/// </summary>
public struct ItemModel
{
    public byte _id;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public ItemType _itemType;
}
