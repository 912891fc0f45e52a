using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a ProjectileState that a snapshot carries; the owner travels in the prediction id.
/// </summary>
public struct ProjectileModel
{
    public byte _id;
    public Vector3 _position;
    public Vector3 _linearVelocity;
    public PredictionId _predictionId;
    public ProjectileType _projectileType;
    public bool _ownerIsSuper;
}
