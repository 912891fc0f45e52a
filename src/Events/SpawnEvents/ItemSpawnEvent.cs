/*
 * Spawn event for an item: adds the item type and a starting linear velocity to the position.
 */
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class ItemSpawnEvent : SpawnEvent
    {
        public Hellmets.Core.ECS.Types.ItemType Type { get; private set; }
        public Vector3 LinearVelocity { get; private set; }

        /// <summary>
        /// Chains to the full constructor with Vector3.Zero, so the item starts at rest.
        /// </summary>
        public ItemSpawnEvent(Vector3 position, Hellmets.Core.ECS.Types.ItemType type) : this(position, type, Vector3.Zero)
        {
            
        }
        public ItemSpawnEvent(Vector3 position, Hellmets.Core.ECS.Types.ItemType type, Vector3 linearVelocity) : base(position)
        {
            Type = type;
            LinearVelocity = linearVelocity;
        }
    }
}
