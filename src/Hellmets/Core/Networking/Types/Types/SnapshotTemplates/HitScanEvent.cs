using System;
using System.Numerics;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// One hitscan or shotgun shot of this tick, for drawing the beam.
/// </summary>
public struct HitScanEvent
{
    public Vector3 _origin;
    public Vector3 _direction;
    public float _length;
    public bool _isHit;
    public bool _isSurfaceHit;
    public byte? _ownerId;
    public byte _pelletCount;
    public byte _sourceVehicleId;

    /// <summary>
    /// Vectors and length get the 0.02-unit tolerance the states use, since the wire packs them.
    /// The wire sends a null owner as 0, so the two count as the same owner.
    /// </summary>
    public bool IsDifferent(HitScanEvent other)
    {
        if ((_ownerId ?? 0) != (other._ownerId ?? 0)) return true;
        if (_isHit != other._isHit || _isSurfaceHit != other._isSurfaceHit) return true;
        if (_pelletCount != other._pelletCount || _sourceVehicleId != other._sourceVehicleId) return true;
        if ((_origin - other._origin).LengthSquared() > 0.0004f) return true;
        if ((_direction - other._direction).LengthSquared() > 0.0004f) return true;
        return MathF.Abs(_length - other._length) > 0.02f;
    }
}
