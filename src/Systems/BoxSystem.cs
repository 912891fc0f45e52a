using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Utils;

namespace Hellmets.Core.ECS.Systems;

public class BoxSystem : SimulationSystem
{
    public BoxSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        // _maxRebounceHeight >= 0 marks a pending snap to the nearest free grid
        // cell: disarm it and aim the box's velocity at that cell.
        for (var i = 0; i < world._boxCount; i++)
        {
            // Checked on the array element before copying, so unarmed boxes cost no struct copy.
            if (world._boxes[i]._maxRebounceHeight < 0) continue; // not armed
            var box = world._boxes[i];
            box._maxRebounceHeight = -1;
            var cell = Algorithms.ConvertPositionToGrid(box._position);
            // The box's own id is passed along so its current cell is not treated as taken.
            var target = world.GetNearbyBoxSpace(cell, box._id);
            box._linearVelocity = Algorithms.CalculateLinearVelocityToGrid(target, box._position);
            world._boxes[i] = box;
        }

        // Then move stacked boxes whose lower slot emptied down into it.
        SettleBaseStacks(world);
    }

    /// <summary>
    /// Slots 0-3 are the lower layer, 4-7 the upper. An upper box over an empty
    /// lower slot moves down into it and onto the ground; an upper slot naming a
    /// box that no longer exists is cleared.
    /// </summary>
    private static void SettleBaseStacks(World world)
    {
        for (var baseIndex = 0; baseIndex < world._baseCount; baseIndex++)
        {
            ref var @base = ref world._bases[baseIndex];
            if (@base._slots == null)
                continue;

            for (var slot = 0; slot < 4; slot++)
            {
                // Upper slot n sits directly above lower slot n, e.g. slot 6 rests on slot 2.
                var upperId = @base._slots[slot + 4];
                if (upperId == 0) continue;

                if (@base._slots[slot] == 0)
                {
                    // Move it straight down — its x/z stay as they are.
                    var upperIndex = world.GetBoxById(upperId, out var upper);
                    if (upperIndex == -1)
                    {
                        @base._slots[slot + 4] = 0;
                        continue;
                    }

                    @base._slots[slot] = upperId;
                    @base._slots[slot + 4] = 0;
                    // Rests on the ground height plus 0.5, half a box.
                    upper._position.Y = world.GetMapHeight(upper._position.X, upper._position.Z) + 0.5f;
                    world._boxes[upperIndex] = upper;
                }
            }
        }
    }
}
