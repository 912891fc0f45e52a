/*
 * Applies queued pickup and drop requests: each event either attaches the box in the hellmet's
 * range to it or releases the box it carries. Pickup detaches the box from any base; drop picks
 * one outcome in order: throw, re-snap a box whose _baseId is set, try placing it into a base
 * grid, or set it on the ground. States are read into locals and stored back into world._hellmets
 * and world._boxes, and those write-backs are what make each change persist.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Systems
{
    public class PickupDropSystem : SimulationSystem
    {
        public PickupDropSystem(int ticksPerSecond) : base (ticksPerSecond) { }

        public override void HandleEvents(World world, float dt)
        {
            for (var i = 0; i < world._boxPickupDropEvents.Count; i++)
            {
                var pickupDropEvent = world._boxPickupDropEvents[i];

                // Events run in list order, so two events for the same hellmet in one tick can
                // pick up and then drop.
                var hellmetIndex = world.GetHellmetById(pickupDropEvent._hellmetId, out var hellmetState);

                // Pickup needs a box in range, empty hands and a hellmet that is not crushed; a
                // hellmet already carrying goes to the drop branch even with a box in range.
                if (hellmetState._boxInRangeId != 0 && hellmetState._carryingBoxId == 0 && !hellmetState._isCrushed)
                {
                    // PICKUP BOX
                    var boxIndex = world.GetBoxById(hellmetState._boxInRangeId, out var boxState);

                    // Only Unfinished or Single boxes that no hellmet holds can be taken; an index
                    // of -1 means the id was not found.
                    if (boxIndex != -1 && (boxState._boxBuildType == BoxBuildType.Unfinished || boxState._boxBuildType == BoxBuildType.Single) && boxState._hellmetId == 0)
                    {
                        boxState._boxBuildType = BoxBuildType.Free;
                        boxState._linearVelocity = Vector3.Zero;
                        boxState._externalVelocity = Vector3.Zero;
                        boxState._maxRebounceHeight = -1;
                        boxState._hellmetId = pickupDropEvent._hellmetId;

                        if (boxState._baseId != 0)
                        {
                            // Base ids start at 1, so slot _baseId - 1 holds the base.
                            var baseState = world._bases[boxState._baseId - 1];
                            baseState.RemoveBox(boxState._id);
                        }

                        boxState._baseId = 0;

                        hellmetState._carryingBoxId = boxState._id;

                        world._hellmets[hellmetIndex] = hellmetState;
                        world._boxes[boxIndex] = boxState;
                    }
                }
                else if(hellmetState._carryingBoxId != 0)
                {
                    // DROP BOX
                    var boxIndex = world.GetBoxById(hellmetState._carryingBoxId, out var boxState);

                    if (boxIndex != -1)
                    {
                        boxState._linearVelocity = Vector3.Zero;

                        // The drop point is 1.5 above the hellmet and one unit ahead along its
                        // yaw.
                        var boxPosition = hellmetState._position + Vector3Extensions.Up * 1.5f + Vector3Extensions.RotateY(Vector3.UnitZ, hellmetState._yaw);
                        var boxGridPosition = Utils.Algorithms.ConvertPositionToGrid(boxPosition);

                        // On steep ground, while airborne or when the event asks for a throw (firing
                        // while carrying) the box is thrown instead of placed: hellmet velocity plus
                        // 2 forward and 3 up.
                        if (world.GetIsTooSteep(boxGridPosition._x, boxGridPosition._y) || !hellmetState._isGrounded || pickupDropEvent._throw)
                        {
                            boxState._linearVelocity = hellmetState._linearVelocity + Vector3Extensions.RotateY(Vector3.UnitZ, hellmetState._yaw) * 2 + Vector3Extensions.Up * 3;
                            boxState._externalVelocity = Vector3.Zero;
                            boxState._position = hellmetState._position + Vector3Extensions.Up * 1.5f + Vector3Extensions.RotateY(Vector3.UnitZ, hellmetState._yaw);
                            boxState._hellmetId = 0;

                            world._boxes[boxIndex] = boxState;
                        }
                        else if (boxState._baseId != 0)
                        {
                            // The box keeps its current height; only X and Z snap to the grid cell
                            // of the drop point.
                            var h = boxState._position.Y;

                            boxState._hellmetId = 0;
                            boxState._position = Utils.Algorithms.SnapToGrid(boxPosition);
                            boxState._position.Y = h;

                            world._boxes[boxIndex] = boxState;
                        }
                        else if (world.IsInsideBase(hellmetState._position + Vector3Extensions.Up * 1.5f + Vector3Extensions.RotateY(Vector3.UnitZ, hellmetState._yaw), out var gridPosition, out var fortState))
                        {
                            // On success the box becomes Single, and TryCombine re-examines the
                            // slots of the base at index fortState._id - 1.
                            if (Utils.BaseMath.EvaluatePlacement(world, ref boxState, fortState, gridPosition, out var gridIndex))
                            {
                                boxState._boxBuildType = BoxBuildType.Single;
                                boxState._hellmetId = 0;

                                world._boxes[boxIndex] = boxState;
                                Utils.BaseMath.TryCombine(world, world._bases[fortState._id - 1]._slots);
                            }
                            else
                            {
                                // When placement fails, the box stays at the unsnapped drop point,
                                // with _maxRebounceHeight set to the ground height there cast to
                                // sbyte.
                                boxState._position = hellmetState._position + Vector3Extensions.Up * 1.5f + Vector3Extensions.RotateY(Vector3.UnitZ, hellmetState._yaw);
                                boxState._hellmetId = 0;

                                var h = world.GetMapHeight(boxState._position.X, boxState._position.Z);
                                boxState._maxRebounceHeight = (sbyte)h;

                                world._boxes[boxIndex] = boxState;
                            }
                        }
                        else
                        {
                            boxState._position = Utils.Algorithms.SnapToGrid(boxPosition);
                            boxState._hellmetId = 0;

                            // The box rests half a unit above the map height of the snapped cell;
                            // only the rebounce limit depends on a box below, e.g. h = 2 gives Y =
                            // 2.5 with a limit of 2 over a box and -1 without.
                            var h = world.GetMapHeight(boxState._position.X, boxState._position.Z);
                            var hasStackBelow = world.HasBoxAt((int)boxState._position.X, (int)boxState._position.Z, out _);

                            if (hasStackBelow)
                            {
                                boxState._position.Y = h + 0.5f;
                                boxState._maxRebounceHeight = (sbyte)h;
                            }
                            else
                            {
                                boxState._position.Y = h + 0.5f;
                                boxState._maxRebounceHeight = -1;
                            }

                            world._boxes[boxIndex] = boxState;
                        }

                        // Reached only when the carried box was found; clears the hellmet's hands
                        // for every drop outcome.
                        hellmetState._carryingBoxId = 0;
                        world._hellmets[hellmetIndex] = hellmetState;
                    }
                }
            }
        }
    }
}
