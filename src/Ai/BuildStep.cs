/*
 * Task step in HellmetAI._buildStep; None lets DecideTask start a task.
 */
namespace Hellmets.Core.ECS.Ai;

public enum BuildStep : byte
{
    None,
    FetchBox,
    PickUpBox,
    CarryToSlot,
    PlaceBox,
    ApproachBox,
    SmashBox,
    CollectItem,
    AwaitVehicle,
    EnterVehicle
}
