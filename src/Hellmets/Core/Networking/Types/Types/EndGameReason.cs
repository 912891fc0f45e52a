/*
 * A byte-sized enum naming the three ways a match can end.
 */
namespace Hellmets.Core.Networking.Types.Types;

public enum EndGameReason : byte
{
    LastTeamStanding,
    TimeUp,
    Draw
}
