/*
 * Holds the live simulation state of one box and converts it to and from the network model
 * BoxModel. CreateSnapshot packs the three size booleans into one flags byte and copies the other
 * synced fields. ApplyDeltaSnapshot unpacks the flags with the same bit layout and overwrites
 * those fields. IsDifferent compares the live state with a received model: identifiers, build data
 * and size bits must match exactly, while position and linear velocity only count once they move
 * past a small tolerance. _isGrounded and _predictionId are never written into or read from the
 * model.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    [Serializable]
    public struct BoxState : IEntity
    {
        public byte _id { readonly get; set; }
        public PredictionId _predictionId { readonly get; set; }

        public Vector3 _position;
        public bool _sizeX;
        public bool _sizeY;
        public bool _sizeZ;
        public Vector3 _linearVelocity;
        public Vector3 _externalVelocity;
        public byte _hellmetId;
        public byte _baseId;
        public BoxBuildType _boxBuildType;
        public sbyte _maxRebounceHeight;
        public bool _isGrounded;

        /// <summary>
        /// Fields not listed here keep their language defaults, so _isGrounded is false and
        /// _predictionId is default. _maxRebounceHeight starts at -1 rather than 0.
        /// </summary>
        public static BoxState GetDefault()
        {
            return new BoxState
            {
                _id = 0,
                _position = Vector3.Zero,
                _sizeX = false,
                _sizeY = false,
                _sizeZ = false,
                _linearVelocity = Vector3.Zero,
                _externalVelocity = Vector3.Zero,
                _hellmetId = 0,
                _baseId = 0,
                _boxBuildType = BoxBuildType.Single,
                _maxRebounceHeight = -1
            };
        }

        /// <summary>
        /// DoubleStanding, QuadStanding and FullBox give 2, and every other build type gives 1. For
        /// example, Single gives 1.
        /// </summary>
        public byte GetHeight()
        {
            return (byte)((_boxBuildType == BoxBuildType.DoubleStanding ||  _boxBuildType == BoxBuildType.QuadStanding || _boxBuildType == BoxBuildType.FullBox) ? 2 : 1);
        }

        public override string ToString()
        {
            return $"BoxState: Id={_id}, HellmetId={_hellmetId}, BaseId={_baseId}";
        }

        public bool IsDifferent(BoxModel other)
        {
            if (_id != other._id) return true;
            if (_hellmetId != other._hellmetId) return true;
            if (_baseId != other._baseId) return true;
            if (_boxBuildType != other._boxBuildType) return true;
            if (_maxRebounceHeight != other._maxRebounceHeight) return true;

            // Bit 2 (0b100) holds X, bit 1 holds Y and bit 0 holds Z, matching CreateSnapshot and
            // ApplyDeltaSnapshot. For example, flags 0b101 decode to sizeX true, sizeY false and
            // sizeZ true.
            byte flags = other._flags;
            bool sizeX = (flags & 0b0000_0100) != 0;
            bool sizeY = (flags & 0b0000_0010) != 0;
            bool sizeZ = (flags & 0b0000_0001) != 0;
            if (_sizeX != sizeX) return true;
            if (_sizeY != sizeY) return true;
            if (_sizeZ != sizeZ) return true;

            // Squared lengths are compared, so 0.01 means a gap of more than 0.1 units.
            // _externalVelocity is not checked, so a change only there reports no difference.
            if ((_linearVelocity - other._linearVelocity).LengthSquared() > 0.01f) return true;
            if ((_position - other._position).LengthSquared() > 0.01f) return true;
            return false;
        }

        /// <summary>
        /// _predictionId and _isGrounded are not in the copy and keep their local values.
        /// </summary>
        public void ApplyDeltaSnapshot(BoxModel snapshot)
        {
            _id = snapshot._id;
            _boxBuildType = snapshot._boxBuildType;
            byte flags = snapshot._flags;
            _position = snapshot._position;
            _maxRebounceHeight = snapshot._maxRebounceHeight;
            _linearVelocity = snapshot._linearVelocity;
            _externalVelocity = snapshot._externalVelocity;
            _hellmetId = snapshot._hellmetId;
            _baseId = snapshot._baseId;
            _sizeX = (flags & 0b0000_0100) != 0;
            _sizeY = (flags & 0b0000_0010) != 0;
            _sizeZ = (flags & 0b0000_0001) != 0;
        }

        public BoxModel CreateSnapshot()
        {
            var snap = new BoxModel
            {
                _id = _id
            };
            
            // Flags start at zero, so unset sizes stay clear and bits above bit 2 are always zero.
            byte flags = 0;
            
            if (_sizeX) flags |= 0b0000_0100;
            if (_sizeY) flags |= 0b0000_0010;
            if (_sizeZ) flags |= 0b0000_0001;
            
            snap._position = _position;
            snap._maxRebounceHeight = _maxRebounceHeight;
            
            snap._linearVelocity = _linearVelocity;
            snap._externalVelocity = _externalVelocity;
            snap._hellmetId = _hellmetId;
            snap._baseId = _baseId;
            snap._boxBuildType = _boxBuildType;
            snap._flags = flags;

            return snap;
        }
    }
}
