using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Utils;

/// <summary>
/// The 2x2 construction surface of a base. Slots 0..3 are its floor cells at the offsets of
/// BaseState.GetFloorCellOffset from the surface point; slots 4..7 stand on slots 0..3.
/// </summary>
public static class BaseMath
{
    private const int FloorSlots = 4;

    public static Vector2 GetLocalPosFromIndex(int slotIndex)
    {
        return BaseState.GetFloorCellOffset(slotIndex % FloorSlots);
    }

    /// <summary>
    /// The free slot of the cell that the base's order uses: the floor slot first, then the one
    /// above it once the floor slot holds a box. False off the surface, on a destroyed surface, or
    /// when the order uses neither.
    /// </summary>
    public static bool TryGetPlacementSlot(BaseState baseState, ShortVector2 gridCell, out int slot)
    {
        slot = -1;
        if (baseState._constructionSurfaceDestroyed || !TryGetFloorSlot(baseState, gridCell, out var floorSlot))
            return false;

        var pattern = GetOrderPattern(baseState._boxOrderType);
        if (baseState._slots[floorSlot] == 0)
        {
            if ((pattern & (1 << floorSlot)) == 0)
                return false;
            slot = floorSlot;
            return true;
        }

        var upperSlot = floorSlot + FloorSlots;
        if ((pattern & (1 << upperSlot)) == 0 || baseState._slots[upperSlot] != 0)
            return false;
        slot = upperSlot;
        return true;
    }

    /// <summary>
    /// Height of a box's centre resting in the slot: half a box above the ground on the floor, one
    /// box more above it.
    /// </summary>
    public static float GetSlotRestHeight(World world, ShortVector2 gridCell, int slot)
    {
        var ground = world.GetMapHeight(gridCell._x + 0.5f, gridCell._y + 0.5f);
        return ground + (slot < FloorSlots ? 0.5f : 1.5f);
    }

    /// <summary>
    /// Places the box in the slot of the cell that the base's order allows: at the slot's centre
    /// and rest height, owned by the base, at rest, its id in the base's slots.
    /// </summary>
    public static bool EvaluatePlacement(World world, ref BoxState box, BaseState baseState, ShortVector2 gridPosition,
        out int gridIndex)
    {
        if (!TryGetPlacementSlot(baseState, gridPosition, out gridIndex))
            return false;

        box._position = new Vector3(gridPosition._x + 0.5f, GetSlotRestHeight(world, gridPosition, gridIndex),
            gridPosition._y + 0.5f);
        box._baseId = baseState._id;
        box._linearVelocity = Vector3.Zero;
        box._externalVelocity = Vector3.Zero;
        world._bases[baseState._id - 1]._slots[gridIndex] = box._id;
        return true;
    }

    /// <summary>
    /// Once every slot of the base's order holds a box, the box in the lowest of them becomes one
    /// box of the order's type, spanning the pattern: its id goes into all of the pattern's slots
    /// and the other boxes are queued for despawn. Nothing happens before the pattern is full.
    /// </summary>
    public static void TryCombine(World world, byte[] slots)
    {
        var baseIndex = Array.FindIndex(world._bases, b => b._slots == slots);
        if (baseIndex == -1)
            return;

        ref var playerBase = ref world._bases[baseIndex];
        var pattern = GetOrderPattern(playerBase._boxOrderType);
        if (pattern == 0)
            return;

        byte keptId = 0;
        var center = Vector3.Zero;
        var count = 0;
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        for (var slot = 0; slot < slots.Length; slot++)
        {
            if ((pattern & (1 << slot)) == 0)
                continue;
            // A box spanning several slots is already combined.
            if (slots[slot] == 0 || slots[slot] == keptId || world.GetBoxById(slots[slot], out var box) == -1)
                return;

            keptId = keptId == 0 ? slots[slot] : keptId;
            center += box._position;
            count++;
            minX = MathF.Min(minX, box._position.X);
            maxX = MathF.Max(maxX, box._position.X);
            minZ = MathF.Min(minZ, box._position.Z);
            maxZ = MathF.Max(maxZ, box._position.Z);
        }

        for (var slot = 0; slot < slots.Length; slot++)
        {
            if ((pattern & (1 << slot)) == 0)
                continue;
            if (slots[slot] != keptId)
                world._despawnEvents.Add(new BoxDespawnEvent(slots[slot]));
            slots[slot] = keptId;
        }

        var keptIndex = world.GetBoxById(keptId, out var kept);
        kept._boxBuildType = playerBase._boxOrderType;
        // The boxes rest at their cell centres and slot heights, so their mean is the centre of
        // the combined box.
        kept._position = center / count;
        kept._sizeX = maxX > minX;
        kept._sizeY = (pattern & 0xF0) != 0;
        kept._sizeZ = maxZ > minZ;
        kept._baseId = playerBase._id;
        kept._linearVelocity = Vector3.Zero;
        kept._externalVelocity = Vector3.Zero;
        kept._maxRebounceHeight = -1;
        world._boxes[keptIndex] = kept;
    }

    /// <summary>
    /// The floor slot of a cell of the surface: the surface point is the shared corner of the four
    /// cells, as World.IsInsideBase reads it.
    /// </summary>
    private static bool TryGetFloorSlot(BaseState baseState, ShortVector2 gridCell, out int floorSlot)
    {
        floorSlot = -1;
        var dx = gridCell._x - baseState._constructionSurface._x;
        var dz = gridCell._y - baseState._constructionSurface._y;
        if (dx < -1 || dx > 0 || dz < -1 || dz > 0)
            return false;

        for (var slot = 0; slot < FloorSlots; slot++)
        {
            var offset = GetLocalPosFromIndex(slot);
            if (MathF.Floor(offset.X) == dx && MathF.Floor(offset.Y) == dz)
                floorSlot = slot;
        }

        return true;
    }

    /// <summary>
    /// The slots an order fills, one bit per slot; the same slots BaseState.GetPlacementSlot hands
    /// out. Free and N fill none.
    /// </summary>
    private static int GetOrderPattern(BoxBuildType order) => order switch
    {
        BoxBuildType.Single => 0b0000_0100,
        BoxBuildType.DoubleFloor => 0b0000_0110,
        BoxBuildType.DoubleStanding => 0b0100_0100,
        BoxBuildType.QuadFloor => 0b0000_1111,
        BoxBuildType.QuadStanding => 0b0110_0110,
        BoxBuildType.FullBox => 0b1111_1111,
        _ => 0
    };
}
