/*
 * Spawn event for a projectile: adds its starting velocity, its type, an optional owning player
 * id, whether that owner is super, and whether a tower fired it.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Events.SpawnEvents
{
    public class ProjectileSpawnEvent : SpawnEvent
    {
        public Vector3 LinearVelocity { get; private set; }
        public ProjectileType Type { get; private set; }
        /// <summary>
        /// Nullable, so a projectile can be spawned with no player id.
        /// </summary>
        public byte? PlayerId { get; private set; }
        public bool OwnerIsSuper { get; private set; }
        public bool FromTower { get; private set; }

        /// <summary>
        /// fromTower defaults to false when left out.
        /// </summary>
        public ProjectileSpawnEvent(Vector3 position, Vector3 linearVelocity, ProjectileType type, byte? playerId, bool ownerIsSuper,
            bool fromTower = false) : base(position)
        {
            LinearVelocity = linearVelocity;
            Type = type;
            PlayerId = playerId;
            OwnerIsSuper = ownerIsSuper;
            FromTower = fromTower;
        }
    }
}
