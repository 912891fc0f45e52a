/*
 * Integer 2D vector for grid cells and offsets, with componentwise arithmetic, value equality and
 * a matching hash so it can serve as a dictionary or set key.
 */
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.MathTypes
{
    public struct IntVector2 : IEquatable<IntVector2>
    {
        public static readonly IntVector2 Zero  = new (0, 0);
        public static readonly IntVector2 One   = new (1, 1);
        /// <summary>
        /// Up has a negative y and Down a positive y, so y grows downward in this grid's
        /// convention.
        /// </summary>
        public static readonly IntVector2 Up    = new (0, -1);
        public static readonly IntVector2 Down  = new (0, 1);
        public static readonly IntVector2 Left  = new (-1, 0);
        public static readonly IntVector2 Right = new (1, 0);

        public int _x;
        public int _y;

        public IntVector2(int x, int y)
        {
            _x = x;
            _y = y;
        }

        public int LengthSquared()
        {
            return _x * _x + _y * _y;
        }

        /// <summary>
        /// Sum of absolute components, e.g. (3, -4) gives 3 + 4 = 7; each component passes through
        /// float on the way.
        /// </summary>
        public int ManhattanLength()
        {
            return (int)MathF.Abs(_x) + (int)MathF.Abs(_y);
        }

        /* Overloaded Operators */
        public static IntVector2 operator +(IntVector2 a, IntVector2 b)
        {
            return new IntVector2(a._x + b._x, a._y + b._y);
        }

        public static IntVector2 operator -(IntVector2 a, IntVector2 b)
        {
            return new IntVector2(a._x - b._x, a._y - b._y);
        }

        public static IntVector2 operator -(IntVector2 v) 
            => new(-v._x, -v._y);

        public static IntVector2 operator *(IntVector2 v, int scalar) 
            => new(v._x * scalar, v._y * scalar);

        public static IntVector2 operator *(int scalar, IntVector2 v) 
            => v * scalar;

        /// <summary>
        /// Integer division truncates toward zero, so (-3, 5) / 2 gives (-1, 2); a scalar of 0
        /// throws DivideByZeroException.
        /// </summary>
        public static IntVector2 operator /(IntVector2 v, int scalar) 
            => new(v._x / scalar, v._y / scalar);

        public static bool operator ==(IntVector2 a, IntVector2 b) 
            => a._x == b._x && a._y == b._y;
        
        public static bool operator !=(IntVector2 a, IntVector2 b) 
            => !(a == b);

        /* IEquatable<IntVector2> */
        public bool Equals(IntVector2 other) => this == other;

        /* Object overrides */
        public override bool Equals(object? obj) => obj is IntVector2 other && Equals(other);

        /// <summary>
        /// Hashes the same two fields that == compares, so equal vectors always hash equally.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_x, _y);

        public override string ToString() => $"({_x}, {_y})";
    }
}
