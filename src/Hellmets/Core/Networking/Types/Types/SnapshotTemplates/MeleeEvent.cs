namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// One melee swing of this tick, hit or not.
/// </summary>
public struct MeleeEvent
{
    public byte _hellmetId;
    public byte? _ownerId;

    /// <summary>
    /// The wire sends a null owner as 0, so the two count as the same owner.
    /// </summary>
    public bool IsDifferent(MeleeEvent other)
    {
        return _hellmetId != other._hellmetId || (_ownerId ?? 0) != (other._ownerId ?? 0);
    }
}
