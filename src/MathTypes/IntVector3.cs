/*
 * Integer 3D vector with addition, subtraction and value equality; Equals(object),
 * Equals(IntVector3) and == all compare the three components, and the hash uses the same fields.
 */
using System;

namespace Hellmets.Core.ECS.MathTypes
{
    public struct IntVector3 : IEquatable<IntVector3>
    {
        public int _x;
        public int _y;
        public int _z;

        public IntVector3(int x, int y, int z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        /// <summary>
        /// Squared length stays in integers and needs no square root, e.g. (1, 2, 2) gives 9;
        /// compare it against squared distances.
        /// </summary>
        public int LengthSquared()
        {
            return _x * _x + _y * _y + _z * _z;
        }

        /* Overloaded Operators */
        public static IntVector3 operator +(IntVector3 a, IntVector3 b)
        {
            return new IntVector3(a._x + b._x, a._y + b._y, a._z + b._z);
        }

        public static IntVector3 operator -(IntVector3 a, IntVector3 b)
        {
            return new IntVector3(a._x - b._x, a._y - b._y, a._z - b._z);
        }

        public static bool operator ==(IntVector3 a, IntVector3 b)
        {
            return a._x == b._x && a._y == b._y && a._z == b._z;
        }
        
        public static bool operator !=(IntVector3 a, IntVector3 b) => !(a == b);

        /* Object overrides */
        public override bool Equals(object? obj)
        {
            // Any argument that is not an IntVector3, including null, returns false.
            if (obj is IntVector3 v)
                return this == v;

            return false;
        }

        public override int GetHashCode() => HashCode.Combine(_x, _y, _z);

        /* IEquatable<IntVector3> */
        public bool Equals(IntVector3 other) => _x == other._x && _y == other._y && _z == other._z;
    }
}
