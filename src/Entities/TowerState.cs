/*
 * Holds a tower's position, owner, health and last fire tick. Only id, position, owner and health
 * are copied to and from TowerModel, so _lastFireTick and _predictionId stay local.
 */
using System.Numerics;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    public struct TowerState : IEntity
    {
        public byte _id { readonly get; set; }
        public Vector3 _position;
        public byte _ownerId;
        public short _health;
        public int _lastFireTick;

        public PredictionId _predictionId { readonly get; set; }
        
        /// <summary>
        /// Starts with 150 health. With _lastFireTick at int.MinValue / 2 (−1073741824), a
        /// difference such as tick − _lastFireTick fits in an int for any tick below 1073741823.
        /// </summary>
        public static TowerState GetInitTowerState(byte id, Vector3 position, byte ownerId)
        {
            return new TowerState()
            {
                _id = id,
                _position = position,
                _ownerId = ownerId,
                _health = 150,
                _lastFireTick = int.MinValue / 2
            };
        }
        
        /// <summary>
        /// Every field is at its default here, so health and _lastFireTick are both 0, unlike
        /// GetInitTowerState.
        /// </summary>
        public static TowerState GetDefault()
        {
            return new TowerState();
        }
        
        public bool IsDifferent(TowerModel other)
        {
            if (_id != other._id) return true;
            if (_ownerId != other._ownerId) return true;
            // Health is compared exactly, so any damage marks the tower as changed.
            if (_health != other._health) return true;
            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            return false;
        }

        public TowerModel CreateSnapshot()
        {
            return new TowerModel
            {
                _id = _id,
                _position = _position,
                _ownerId = _ownerId,
                _health = _health,
            };
        }
        
        public void ApplyDeltaSnapshot(TowerModel data)
        {
            _id = data._id;
            _position = data._position;
            _ownerId = data._ownerId;
            _health = data._health;
        }
    }
}
