/*
 * Holds the full simulation state of one hellmet, including local-only data such as jump
 * buffering, coyote time, ground and range checks, attack timing and an AI instance. A subset of
 * it is exchanged with HellmetModel. CreateSnapshot and ApplyDeltaSnapshot copy the same fourteen
 * fields in opposite directions. IsDifferent looks at only five of them: id, base, carried box,
 * position and linear velocity. Changes to health, ammo, yaw, weapon or vehicle therefore do not
 * count as a difference on their own.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    [Serializable]
    public struct HellmetState : IEntity
    {
        public byte _id { readonly get; set; }
        public byte _baseId;

        public Vector3 _position;
        public float _yaw;
        public Vector3 _linearVelocity;
        public Vector3 _externalVelocity;
        
        public WeaponType _weaponType;
        public byte _maxHealth;
        public byte _health;
        public byte _ammo;

        public byte _vehicleId;
        public byte _carryingBoxId;
        
        public bool _isOverSlidingTile;
        public bool _isGrounded;
        public byte _boxInRangeId;
        public bool _isCrushed;
        public bool _isSuper;
        
        public bool _jumping;
        public float _jumpBuffer;
        public float _coyoteTime;
        
        public int _lastAttackAtTick;

        public bool _jumpHeldLastFrame;
        public PredictionId _predictionId { readonly get; set; }
        
        public byte _vehicleInRangeId;
        
        public HellmetAI _hellmetAi;

        /// <summary>
        /// Starts with 100 of 100 health and 100 ammo, no weapon, and zero for both box ids. Fields
        /// not named here, such as _lastAttackAtTick and _hellmetAi, keep their language defaults.
        /// </summary>
        public static HellmetState GetInitHellmetState(byte id)
        {
            return new HellmetState
            {
                _id = id,
                _boxInRangeId = 0,
                _carryingBoxId = 0,
                _health = 100,
                _maxHealth = 100,
                _ammo = 100,
                _linearVelocity = Vector3.Zero,
                _position = Vector3.Zero,
                _yaw = 0,
                _externalVelocity = Vector3.Zero,
                _weaponType = WeaponType.None,
                _baseId = 0
            };
        }
        
        /// <summary>
        /// Every field is at its default here, so health and max health are 0, unlike
        /// GetInitHellmetState.
        /// </summary>
        public static HellmetState GetDefault()
        {
            return new HellmetState();
        }
        
        public override string ToString()
        {
            return $"Id: {_id}, Position: {_position}, Yaw: {_yaw}, LinearVelocity: {_linearVelocity}, CarryingBoxId: {_carryingBoxId}, BoxInRangeId: {_boxInRangeId}";
        }

        public bool IsDifferent(HellmetModel other)
        {
            if (_id != other._id) return true;
            if (_baseId != other._baseId) return true;
            if (_carryingBoxId != other._carryingBoxId) return true;
            // Position uses a tolerance of 0.0004 squared (0.02 units), while velocity uses the
            // looser 0.01 squared (0.1 units).
            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            if ((_linearVelocity - other._linearVelocity).LengthSquared() > 0.01f) return true;
            return false;
        }

        /// <summary>
        /// Returns the absolute difference between two angles in radians, folded once into the
        /// range up to π. For example, a = 0.1 and b = 6.2 give 6.1, which is more than π, so the
        /// result is 2π − 6.1 ≈ 0.183.
        /// </summary>
        private float AngleDiff(float a, float b)
        {
            float diff = MathF.Abs(a - b);
            if (diff > MathF.PI)
                diff = (MathF.PI * 2f) - diff;

            return diff;
        }

        public HellmetModel CreateSnapshot()
        {
            return new HellmetModel
            {
                _ammo = _ammo,
                _carryingBoxId = _carryingBoxId,
                _yaw = _yaw,
                _position = _position,
                _linearVelocity = _linearVelocity,
                _health = _health,
                _externalVelocity = _externalVelocity,
                _vehicleId = _vehicleId,
                _id = _id,
                _maxHealth = _maxHealth,
                _weaponType = _weaponType,
                _baseId = _baseId,
                _isCrushed = _isCrushed,
                _isSuper = _isSuper
            };
        }

        /// <summary>
        /// Jump state, grounded and sliding flags, range ids, the AI, _predictionId and
        /// _lastAttackAtTick are not in the model and keep their local values.
        /// </summary>
        public void ApplyDeltaSnapshot(HellmetModel snapshot)
        {
            _id = snapshot._id;
            _position = snapshot._position;
            _yaw = snapshot._yaw;
            _linearVelocity = snapshot._linearVelocity;
            _externalVelocity = snapshot._externalVelocity;
            _weaponType = snapshot._weaponType;
            _maxHealth = snapshot._maxHealth;
            _health = snapshot._health;
            _ammo = snapshot._ammo;
            _vehicleId = snapshot._vehicleId;
            _carryingBoxId = snapshot._carryingBoxId;
            _baseId = snapshot._baseId;
            _isCrushed = snapshot._isCrushed;
            _isSuper = snapshot._isSuper;
        }
    }
}
