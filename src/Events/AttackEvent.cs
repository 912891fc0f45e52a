namespace Hellmets.Core.ECS.Events
{
    /// <summary>
    /// Fire request of a hellmet. _playerId carries the attacker's base id.
    /// </summary>
    public class AttackEvent
    {
        public byte _hellmetId;
        public byte _playerId;
    }
}
