/*
 * Holds a projectile's motion, type and owner data, and syncs it with ProjectileModel. The owner
 * id is kept in a private backing field behind the _ownerId property. It is never written into the
 * model on its own; it travels only inside _predictionId and is read back from there. _fromTower
 * is neither sent nor received, so it keeps its local value.
 */
using System.Numerics;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    public struct ProjectileState : IEntity
    {
        public byte _id { readonly get; set; }
        public Vector3 _position;
        public ProjectileType _projectileType;
        public Vector3 _linearVelocity;
        public PredictionId _predictionId { readonly get; set; }
        public bool _ownerIsSuper;
        public bool _fromTower;
        
        private byte _ownerIdValue;

        public bool IsDifferent(ProjectileModel other)
        {
            if (_id != other._id) return true;
            if (_projectileType != other._projectileType) return true;
            // Position and velocity share the same tolerance of 0.0004 squared, which is 0.02
            // units.
            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            if ((_linearVelocity - other._linearVelocity).LengthSquared() > 0.0004f) return true;
            if (_predictionId != other._predictionId) return true;
            // The model's owner is nullable, so this check is lifted: a null owner counts as
            // different even when the local _ownerId is 0.
            if (_ownerId != other._predictionId._ownerId) return true;
            return false;
        }
        
        public static ProjectileState GetDefault()
        {
            return new ProjectileState();
        }
        
        public byte _ownerId { readonly get => _ownerIdValue; set => _ownerIdValue = value; }
        
        /// <summary>
        /// The owner is taken from the snapshot's prediction id, where the snapshot carries it; the
        /// tower origin is left unchanged.
        /// </summary>
        public void ApplyDeltaSnapshot(ProjectileModel snapshot)
        {
            // A missing owner in the snapshot maps to 0.
            _ownerId = snapshot._predictionId._ownerId ?? 0;
            _id = snapshot._id;
            _position = snapshot._position;
            _linearVelocity = snapshot._linearVelocity;
            _predictionId = snapshot._predictionId;
            _projectileType = snapshot._projectileType;
            _ownerIsSuper = snapshot._ownerIsSuper;
        }
        
        public ProjectileModel CreateSnapshot()
        {   
            return new ProjectileModel
            {
                _id = _id,
                _position = _position,
                _linearVelocity = _linearVelocity,
                _predictionId = _predictionId,
                _projectileType = _projectileType,
                _ownerIsSuper = _ownerIsSuper
            };
        }
    }
}
