namespace Hellmets.Core.Networking.Types.Types;

/// <summary>
/// One row of World.BuildScores.
/// </summary>
public struct PlayerScore
{
    public byte _baseId;
    public ushort _kills;
    public ushort _deaths;
}
