/*
 * Identifies a predicted spawn by prediction number, owner and tick. Two ids are equal only when
 * all three fields match, and a null owner equals only another null owner.
 */
using System;

namespace Hellmets.Core.ECS.Types;

public struct PredictionId : IEquatable<PredictionId>
{
    public byte _predictionId;
    public byte? _ownerId;
    public int _tick;

    public bool Equals(PredictionId other)
    {
        return _predictionId == other._predictionId &&
               _ownerId == other._ownerId &&
               _tick == other._tick;
    }

    public static bool operator ==(PredictionId left, PredictionId right) => left.Equals(right);
    public static bool operator !=(PredictionId left, PredictionId right) => !left.Equals(right);
    public override bool Equals(object? obj) => obj is PredictionId other && Equals(other);
    /// <summary>
    /// Hashes the same three fields that Equals compares, so equal ids hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(_predictionId, _tick, _ownerId);
}
