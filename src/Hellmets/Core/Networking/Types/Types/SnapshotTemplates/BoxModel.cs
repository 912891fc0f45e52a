using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a BoxState that a snapshot carries.
/// </summary>
public struct BoxModel
{
    public byte _id;
    public Vector3 _position;
    public sbyte _maxRebounceHeight;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;
    public byte _hellmetId;
    public byte _baseId;
    public BoxBuildType _boxBuildType;
    /// <summary>
    /// Size flags: bit 2 is X, bit 1 is Y, bit 0 is Z.
    /// </summary>
    public byte _flags;
}
