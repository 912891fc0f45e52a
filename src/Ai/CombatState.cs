/*
 * DecideTask sets Attacking while threatened and able to fire, else None.
 */
namespace Hellmets.Core.ECS.Ai;

public enum CombatState : byte
{
    None,
    Attacking
}
