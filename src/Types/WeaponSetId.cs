/*
 * A byte-sized enum naming the two weapon sets, standard and assault squad.
 */
namespace Hellmets.Core.ECS.Types;

public enum WeaponSetId : byte
{
    Standard,
    AssaultSquad
}
