namespace Hellmets.Core.Networking.Types.Types;

/// <summary>
/// A base that is out of the match; with _gameOver set, the winner of the match (0 for a draw).
/// </summary>
public struct LostEvent
{
    public byte _playerId;
    public bool _gameOver;

    public bool IsDifferent(LostEvent other)
    {
        return _playerId != other._playerId || _gameOver != other._gameOver;
    }
}
