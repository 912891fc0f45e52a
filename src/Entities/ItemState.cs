/*
 * Holds an item's position, velocity, type and grounded flag, and copies id, position, velocity
 * and type to and from ItemModel. IsDifferent ignores velocity, so only an id or type change, or a
 * position shift beyond 0.02 units, counts. _isGrounded and _predictionId stay local.
 */
using System.Numerics;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    public struct ItemState : IEntity
    {
        public byte _id { readonly get; set; }
        public Vector3 _position;
        public Vector3 _linearVelocity;
        public ItemType _itemType;
        public bool _isGrounded;
        public PredictionId _predictionId { readonly get; set; }

        /// <summary>
        /// Ammo is the type chosen for a default item.
        /// </summary>
        public static ItemState GetDefault()
        {
            return new ItemState
            {
                _id = 0,
                _position = Vector3.Zero,
                _itemType = ItemType.Ammo,
                _linearVelocity = Vector3.Zero,
                _isGrounded = false,
            };
        }

        public bool IsDifferent(ItemModel other)
        {
            if (_id != other._id) return true;
            if (_itemType != other._itemType) return true;
            // 0.0004 is a squared length, meaning a move of more than 0.02 units.
            if ((_position - other._position).LengthSquared() > 0.0004f) return true;
            return false;
        }

        public ItemModel CreateSnapshot()
        {
            var snap = new ItemModel
            {
                _id = _id
            };
            snap._position = _position;
            snap._linearVelocity = _linearVelocity;
            snap._itemType = _itemType;
            return snap;
        }
        
        public void ApplyDeltaSnapshot(ItemModel snapshot)
        {
            _id = snapshot._id;
            _position = snapshot._position;
            _linearVelocity = snapshot._linearVelocity;
            _itemType = snapshot._itemType;
        }
    }
}
