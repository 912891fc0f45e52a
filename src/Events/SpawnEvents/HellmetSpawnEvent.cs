/*
 * Spawn event for a hellmet that adds the owning player id and a super flag to the position; the
 * flag is false unless given.
 */
using System.Numerics;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class HellmetSpawnEvent : SpawnEvent
    {
        public int PlayerId { get; }
        public bool IsSuperHellmet { get; }

        public HellmetSpawnEvent(Vector3 position, int playerId, bool isSuperHellmet = false) : base(position)
        {
            PlayerId = playerId;
            IsSuperHellmet = isSuperHellmet;
        }
    }
}
