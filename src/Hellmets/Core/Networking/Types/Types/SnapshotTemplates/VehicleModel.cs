using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a VehicleState that a snapshot carries.
/// </summary>
public struct VehicleModel
{
    public byte _id;
    public Vector3 _position;
    /// <summary>
    /// Degrees, as VehicleState.
    /// </summary>
    public float _rotationBottom;
    public Vector2 _rotationTop;
    public byte _hellmetId;
    public float _throttle;
    public float _steering;
    public float _turretInput;
    public float _gunInput;
    public byte _towedBoxId0;
    public byte _towedBoxId1;
    public VehicleType _type;
    public short _health;
}
