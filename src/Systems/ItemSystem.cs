/*
 * Hands each item on the ground to the first hellmet close enough to take it. Hellmets are tried
 * in array order. The first one on foot within distance 1 whose weapon allows the item gets it: a
 * despawn is queued, and ammo, health or a new weapon is applied straight into world._hellmets
 * through a ref.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Types;
using System;

namespace Hellmets.Core.ECS.Systems;

public class ItemSystem : SimulationSystem
{
    public ItemSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    public override void HandleEvents(World world, float dt)
    {
        for (var i = 0; i < world._itemCount; i++)
        {
            var itemState = world._items[i];

            for (var j = 0; j < world._hellmetCount; j++)
            {
                ref var hellmet = ref world._hellmets[j];
                // Distance is full 3D and compared squared, so height counts: a hellmet exactly
                // one unit above the item reaches it, and one any farther does not.
                if ((hellmet._position - itemState._position).LengthSquared() > 1.0f) continue;

                if (hellmet._vehicleId != 0) continue;

                var pickedUpItem = itemState._itemType;
                if (!WeaponCatalog.CanPickUp(hellmet._weaponType, pickedUpItem))
                    continue;

                world._despawnEvents.Add(new ItemDespawnEvent(itemState._id));
                switch (pickedUpItem)
                {
                    case ItemType.Ammo:
                        // Adds 20, capped at 250: 240 becomes 250, and the cap keeps the byte cast
                        // from wrapping.
                        hellmet._ammo = (byte)Math.Min(250, hellmet._ammo + 20);
                        break;
                    case ItemType.SimpleHealth:
                        hellmet._health = (byte)Math.Min(hellmet._maxHealth, hellmet._health + 20);
                        break;
                    case ItemType.BigHeart:
                        hellmet._health = 100;
                        break;
                    default:
                        if (!WeaponCatalog.TryGetByPickupItem(pickedUpItem, out var pickedUpWeapon))
                            throw new ArgumentOutOfRangeException();
                        hellmet._weaponType = pickedUpWeapon;
                        break;
                }

                // One hellmet takes the item.
                break;
            }
        }
    }
}
