/*
 * Base movement step, held per hellmet in HellmetAI._baseStep.
 */
namespace Hellmets.Core.ECS.Ai;

public enum BaseMoveStep : byte
{
    Idle,
    FollowPlayer
}
