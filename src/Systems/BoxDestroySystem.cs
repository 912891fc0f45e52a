/*
 * Smashes the box a hellmet stands next to when it asks to destroy one. Each destroy event must
 * pass checks on the hellmet: not crushed, hands empty, and a box in range. It must also pass
 * checks on the box: still present, not already queued for despawn, and neutral or on the same
 * team. A box that passes gets a despawn event and a reward spawn event, chosen by its build type
 * from world._weaponSet. Smashing a built box also sets its base's order back to Free.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using System;

namespace Hellmets.Core.ECS.Systems;

public class BoxDestroySystem : SimulationSystem
{
    public BoxDestroySystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (var i = 0; i < world._boxDestroyEvents.Count; i++)
        {
            var boxDestroyEvent = world._boxDestroyEvents[i];
            world.GetHellmetById(boxDestroyEvent._hellmetId, out var hellmet);
            if (hellmet._isCrushed) continue;
            if (hellmet._carryingBoxId != 0) continue;
            if (hellmet._boxInRangeId == 0) continue;

            var boxIndex = world.GetBoxById(hellmet._boxInRangeId, out var box);
            if (boxIndex == -1) continue;
            // Two events in one tick may name the same box; checking the despawn queue makes it
            // pay out only once.
            if (IsQueuedForDespawn(world, box._id)) continue;

            // Only neutral boxes (_baseId == 0) and the hellmet's own team's
            // boxes can be smashed.
            if (box._baseId != 0 && box._baseId != hellmet._baseId) continue;

            var spawnPosition = box._position;
            world._despawnEvents.Add(new BoxDespawnEvent(box._id));

            // Smashing a built box resets the base order to Free.
            ref var @base = ref world._bases[hellmet._baseId - 1];
            if (box._boxBuildType != BoxBuildType.Free)
                @base._boxOrderType = BoxBuildType.Free;

            // The reward comes from the match's weapon set.
            var reward = world._weaponSet.GetReward(box._boxBuildType);
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                    world._spawnEvents.Add(new ItemSpawnEvent(spawnPosition, reward.Item));
                    break;
                case BoxRewardKind.AlternatingItem:
                    // Alternates between two items by tick parity.
                    world._spawnEvents.Add(new ItemSpawnEvent(spawnPosition,
                        world._tick % 2 == 0 ? reward.Item : reward.AlternateItem));
                    break;
                case BoxRewardKind.Hellmet:
                    // The squad is full once its count reaches the length of _hellmetIds. The base
                    // was read at index _baseId - 1, which is the same index this spawn event
                    // receives.
                    if (@base._hellmetCount >= @base._hellmetIds.Length)
                        // Squad full — drop the fallback item instead.
                        world._spawnEvents.Add(new ItemSpawnEvent(spawnPosition, reward.FallbackItem));
                    else
                        world._spawnEvents.Add(new HellmetSpawnEvent(spawnPosition, @base._id - 1,
                            reward.IsSuperHellmet));
                    break;
                case BoxRewardKind.Vehicle:
                    world._spawnEvents.Add(new VehicleSpawnEvent(spawnPosition, reward.Vehicle));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Scans this tick's despawn queue for a box despawn with the same id; other despawn kinds are
    /// passed over.
    /// </summary>
    private static bool IsQueuedForDespawn(World world, byte boxId)
    {
        for (var i = 0; i < world._despawnEvents.Count; i++)
            if (world._despawnEvents[i] is BoxDespawnEvent boxDespawnEvent && boxDespawnEvent.EntityId == boxId)
                return true;

        return false;
    }
}
