using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.MathTypes;

namespace Hellmets.Core.ECS.Utils;

public static class BaseMath
{
    public static Vector2 GetLocalPosFromIndex(int slotIndex) => throw new NotImplementedException();
    public static bool TryGetPlacementSlot(BaseState baseState, ShortVector2 gridCell, out int slot) => throw new NotImplementedException();
    public static float GetSlotRestHeight(World world, ShortVector2 gridCell, int slot) => throw new NotImplementedException();
    public static bool EvaluatePlacement(World world, ref BoxState box, BaseState baseState, ShortVector2 gridPosition, out int gridIndex) => throw new NotImplementedException();
    public static void TryCombine(World world, byte[] slots) => throw new NotImplementedException();
}
