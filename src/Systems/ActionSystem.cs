/*
 * Handles queued action events by switching each hellmet between entering the vehicle in range and
 * leaving the one it drives. Hellmet and vehicle states are structs that are copied out of the
 * world arrays, changed locally and written back by index. Each change must therefore be stored
 * before a later event in the same pass reads that entity. Entering while carrying a box also
 * queues a box pickup/drop event for that hellmet.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;

namespace Hellmets.Core.ECS.Systems;

public class ActionSystem : SimulationSystem
{
    public ActionSystem(int ticksPerSecond)
        : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (int i = 0; i < world._actionEvents.Count; i++)
        {
            ActionEvent actionEvent = world._actionEvents[i];

            int index = world.GetHellmetById(actionEvent._hellmetId, out HellmetState hellmet);
            // A missing hellmet or a crushed one ignores the action.
            if (index == -1 || hellmet._isCrushed)
                continue;

            // A hellmet on foot with no vehicle in range falls through both branches, so its
            // action does nothing.
            if (hellmet._vehicleId == 0 && hellmet._vehicleInRangeId != 0)
            {
                int vehicleIndex =
                    world.GetVehicleById(hellmet._vehicleInRangeId, out VehicleState vehicle);
                // Entering needs the enter delay to have run out, and the seat to be empty or freed
                // by eviction; the delay comes first so no teammate is evicted from a vehicle that
                // cannot be entered.
                if (vehicleIndex != -1 && vehicle._enterDelayTicks <= 0 &&
                    (vehicle._hellmetId == 0 || TryEvictTeammate(world, ref vehicle, in hellmet)))
                {
                    // Both sides of the link are set and both copies are written back; storing
                    // only one would leave driver and vehicle disagreeing.
                    vehicle._hellmetId = hellmet._id;
                    hellmet._vehicleId = vehicle._id;
                    world._vehicles[vehicleIndex] = vehicle;
                    world._hellmets[index] = hellmet;

                    if (hellmet._carryingBoxId != 0)
                        world._boxPickupDropEvents.Add(new BoxPickupDropEvent
                        {
                            _hellmetId = hellmet._id
                        });
                }
            }
            else if (hellmet._vehicleId != 0)
            {
                int vehicleIndex = world.GetVehicleById(hellmet._vehicleId, out VehicleState vehicle);
                // If the driven vehicle no longer resolves, the hellmet stays linked and nothing
                // changes.
                if (vehicleIndex != -1)
                {
                    ClearDriver(ref vehicle);

                    hellmet._vehicleId = 0;
                    world._vehicles[vehicleIndex] = vehicle;
                    world._hellmets[index] = hellmet;
                }
            }
        }
    }

    /// <summary>
    /// Resets the vehicle to driverless: empty seat, zeroed driver inputs and both tow slots, so no
    /// throttle or tow carries over from the last driver.
    /// </summary>
    private static void ClearDriver(ref VehicleState vehicle)
    {
        vehicle._hellmetId = 0;
        vehicle._throttle = 0f;
        vehicle._steering = 0f;
        vehicle._turretInput = 0f;
        vehicle._gunInput = 0f;
        vehicle._towedBoxId0 = 0;
        vehicle._towedBoxId1 = 0;
    }

    // Der aktive Helm einer Basis darf einen Teamkameraden aus dem Fahrzeug verdraengen.
    private static bool TryEvictTeammate(World world, ref VehicleState vehicle,
        in HellmetState enteringHellmet)
    {
        // Fails unless the seated driver is found and shares the entering hellmet's base, that
        // base is nonzero and has an active hellmet, the entering hellmet is the active one and
        // the seated one is not.
        int index = world.GetHellmetById(vehicle._hellmetId, out HellmetState seated);
        if (index == -1 || seated._baseId != enteringHellmet._baseId)
            return false;
        if (enteringHellmet._baseId == 0)
            return false;

        world.GetBaseById(enteringHellmet._baseId, out BaseState baseState);
        if (baseState._activeHellmetIndex < 0)
            return false;

        // _activeHellmetIndex indexes the base's _hellmetIds; a negative value means the base has
        // no active hellmet.
        byte activeHellmetId = baseState._hellmetIds[baseState._activeHellmetIndex];
        if (activeHellmetId != enteringHellmet._id || seated._id == activeHellmetId)
            return false;

        int seatedIndex = world.GetHellmetById(seated._id, out seated);
        // Only the seated hellmet is written here; the vehicle is cleared through the ref, and the
        // caller then fills in the new driver and stores it.
        ClearDriver(ref vehicle);
        seated._vehicleId = 0;
        world._hellmets[seatedIndex] = seated;
        return true;
    }
}
