/*
 * Three-component vector whose fields and constructor take int, so its values are not limited to
 * the sbyte range; it offers addition, subtraction and componentwise equality.
 */
using System;

namespace Hellmets.Core.ECS.MathTypes
{
    public struct SByteVector3 : IEquatable<SByteVector3>
    {
        public int _x;
        public int _y;
        public int _z;

        public SByteVector3(int x, int y, int z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        /// <summary>
        /// Squared length, e.g. (2, 3, 6) gives 4 + 9 + 36 = 49; compare it with squared thresholds
        /// to avoid a square root.
        /// </summary>
        public int LengthSquared()
        {
            return _x * _x + _y * _y + _z * _z;
        }

        /* Overloaded Operators */
        public static SByteVector3 operator +(SByteVector3 a, SByteVector3 b)
        {
            return new SByteVector3(a._x + b._x, a._y + b._y, a._z + b._z);
        }

        public static SByteVector3 operator -(SByteVector3 a, SByteVector3 b)
        {
            return new SByteVector3(a._x - b._x, a._y - b._y, a._z - b._z);
        }

        public static bool operator ==(SByteVector3 a, SByteVector3 b)
        {
            return a._x == b._x && a._y == b._y && a._z == b._z;
        }
        
        public static bool operator !=(SByteVector3 a, SByteVector3 b) => !(a == b);

        /* Object overrides */
        public override bool Equals(object? obj)
        {
            // A boxed SByteVector3 is compared by components; anything else, including null, is
            // unequal.
            if (obj is SByteVector3 v)
                return this == v;

            return false;
        }

        /// <summary>
        /// Hash covers all three components, matching both equality methods.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_x, _y, _z);

        /* IEquatable<SByteVector3> */
        public bool Equals(SByteVector3 other) => _x == other._x && _y == other._y && _z == other._z;
    }
}
