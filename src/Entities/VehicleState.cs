/*
 * Holds a vehicle's state: hull and turret/gun rotation, driver, control inputs, two towed-box
 * slots, health and enter delay. This state is synced with VehicleModel. IsDifferent requires
 * exact matches on ids, health, type and towed boxes. Position, angles, throttle and steering only
 * count once they pass small tolerances. Turret and gun inputs are copied in both directions but
 * never compared. _predictionId is not synced.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    public struct VehicleState : IEntity
    {
        public byte _id { readonly get; set; }
        public Vector3 _position;
        
        public float _rotationBottom;
        public Vector2 _rotationTop; // X - turret, Y - gun
        
        public byte _hellmetId;
        public float _throttle;
        public float _steering;
        public float _turretInput;
        public float _gunInput;
        public byte _towedBoxId0;
        public byte _towedBoxId1;
        
        public VehicleType _type;
        public short _health;
        public short _enterDelayTicks;
        public PredictionId _predictionId { readonly get; set; }

        /// <summary>
        /// Starts with 300 health as a Tank at the origin. All other fields are zero.
        /// </summary>
        public static VehicleState GetInitVehicleState(byte id)
        {
            return new VehicleState
            {
                _id = id,
                _health = 300,
                _position = Vector3.Zero,
                _type = VehicleType.Tank
            };
        }
        
        public static VehicleState GetDefault()
        {
            return new VehicleState();
        }
        
        /// <summary>
        /// Gives the shortest angular distance in degrees, from 0 to 180. For example, 350 and 10
        /// give 340 % 360 = 340, which is more than 180, so the result is 20.
        /// </summary>
        private static float AngleDeltaDegrees(float a, float b)
        {
            float d = MathF.Abs(a - b) % 360f;
            return d > 180f ? 360f - d : d;
        }

        public bool IsDifferent(VehicleModel other)
        {
            if (_id != other._id) return true;
            if (_hellmetId != other._hellmetId) return true;
            if (_health != other._health) return true;
            if (_type != other._type) return true;
            if (_towedBoxId0 != other._towedBoxId0) return true;
            if (_towedBoxId1 != other._towedBoxId1) return true;

            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            // 360 / 32768 is about 0.011 degrees, so even tiny turret, gun or hull turns count as
            // a change.
            if (AngleDeltaDegrees(_rotationTop.X, other._rotationTop.X) > (360f / 32768f)) return true;
            if (AngleDeltaDegrees(_rotationTop.Y, other._rotationTop.Y) > (360f / 32768f)) return true;
            if (AngleDeltaDegrees(_rotationBottom, other._rotationBottom) > (360f / 32768f)) return true;
            // The tolerance 2 / 254 is about 0.0079, applied to the plain difference in throttle
            // or steering.
            if (MathF.Abs(_throttle - other._throttle) > (2f / 254f)) return true;
            if (MathF.Abs(_steering - other._steering) > (2f / 254f)) return true;

            return false;
        }
        
        /// <summary>
        /// The enter delay is not sent; ApplyDeltaSnapshot keeps the local value.
        /// </summary>
        public VehicleModel CreateSnapshot()
        {
            return new VehicleModel
            {
                _id = _id,
                _health = _health,
                _hellmetId = _hellmetId,
                _position = _position,
                _rotationBottom = _rotationBottom,
                _rotationTop = _rotationTop,
                _throttle = _throttle,
                _steering = _steering,
                _turretInput = _turretInput,
                _gunInput = _gunInput,
                _towedBoxId0 = _towedBoxId0,
                _towedBoxId1 = _towedBoxId1,
                _type = _type
            };
        }

        /// <summary>
        /// _predictionId and _enterDelayTicks are not in the model and keep their local values.
        /// </summary>
        public void ApplyDeltaSnapshot(VehicleModel data)
        {
            _id = data._id;
            _health = data._health;
            _hellmetId = data._hellmetId;
            _position = data._position;
            _rotationBottom = data._rotationBottom;
            _rotationTop = data._rotationTop;
            _throttle = data._throttle;
            _steering = data._steering;
            _turretInput = data._turretInput;
            _gunInput = data._gunInput;
            _towedBoxId0 = data._towedBoxId0;
            _towedBoxId1 = data._towedBoxId1;
            _type = data._type;
        }
    }
}
