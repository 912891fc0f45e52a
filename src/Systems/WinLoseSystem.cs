/*
 * Marks a base as out when none of its listed hellmets exists with health above 0, and queues a
 * LostEvent for it; only in a tick with a new loser does it ask for a winner and queue a game-over
 * event.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.Networking.Types.Types;

namespace Hellmets.Core.ECS.Systems
{
    public class WinLoseSystem : SimulationSystem
    {
        public WinLoseSystem(int ticksPerSecond) : base(ticksPerSecond) { }

        public override void HandleEvents(World world, float dt)
        {
            var anyNewLoser = false;

            for (var i = 0; i < world._bases.Length; i++)
            {
                ref var baseState = ref world._bases[i];

                // Bases already out are skipped, so each base loses only once.
                if (baseState._isOut)
                {
                    continue;
                }
                
                var hasAlive = false;

                // A base with no hellmets listed counts as having none alive and is marked out.
                for (var j = 0; j < baseState._hellmetCount; j++)
                {
                    if (world.GetHellmetById(baseState._hellmetIds[j], out var hellmetState) != -1 &&
                        hellmetState._health > 0)
                    {
                        hasAlive = true;
                        break;
                    }
                }

                if (hasAlive)
                {
                    continue;
                }
                
                baseState._isOut = true;
                anyNewLoser = true;
                world._lostEvents.Add(new LostEvent { _playerId = baseState._id });
            }

            if (!anyNewLoser)
            {
                return;
            }

            // TryGetWinner runs only after the set of remaining bases has just shrunk.
            if (world.TryGetWinner(out var winnerId))
            {
                world._lostEvents.Add(new LostEvent { _playerId = winnerId, _gameOver = true });
            }
        }
    }
}
