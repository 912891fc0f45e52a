/*
 * Two-component integer vector stored as shorts, with value equality and basic arithmetic. Each
 * operator computes in int and casts the result back to short. The static direction fields put Up
 * at negative y and Down at positive y, which is the opposite sign to the Up of the Vector2
 * helpers.
 */
using System;

namespace Hellmets.Core.ECS.MathTypes
{
    public struct ShortVector2 : IEquatable<ShortVector2>
    {
        public static readonly ShortVector2 Zero = new(0, 0);
        public static readonly ShortVector2 One = new(1, 1);
        public static readonly ShortVector2 Up = new(0, -1);
        public static readonly ShortVector2 Down = new(0, 1);
        public static readonly ShortVector2 Left = new(-1, 0);
        public static readonly ShortVector2 Right = new(1, 0);

        public short _x, _y;

        public ShortVector2(short x, short y)
        {
            _x = x;
            _y = y;
        }

        /// <summary>
        /// Returns int so the squares of short components are not cut down to short; (3, 4) gives
        /// 25.
        /// </summary>
        public int LengthSquared() => _x * _x + _y * _y;
        /// <summary>
        /// Adds the absolute values of the components, so (3, -4) gives 7.
        /// </summary>
        public int ManhattanLength() => (int) MathF.Abs(_x) + (int) MathF.Abs(_y);

        /// <summary>
        /// Results outside the short range wrap in an unchecked context; for example, 30000 + 30000
        /// becomes -5536.
        /// </summary>
        public static ShortVector2 operator +(ShortVector2 a, ShortVector2 b) => new((short) (a._x + b._x), (short) (a._y + b._y));
        public static ShortVector2 operator -(ShortVector2 a, ShortVector2 b) => new((short) (a._x - b._x), (short) (a._y - b._y));
        public static ShortVector2 operator -(ShortVector2 v) => new((short) -v._x, (short) -v._y);
        public static ShortVector2 operator *(ShortVector2 v, int scalar) => new((short) (v._x * scalar), (short) (v._y * scalar));
        public static ShortVector2 operator *(ShortVector2 v, byte scalar) => new((short) (v._x * scalar), (short) (v._y * scalar));
        public static ShortVector2 operator *(ShortVector2 v, short scalar) => new((short) (v._x * scalar), (short) (v._y * scalar));
        public static ShortVector2 operator *(int scalar, ShortVector2 v) => v * scalar;
        /// <summary>
        /// Integer division truncates toward zero, so (-3, 5) / 2 is (-1, 2); a scalar of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public static ShortVector2 operator /(ShortVector2 v, int scalar) => new((short) (v._x / scalar), (short) (v._y / scalar));
        public static bool operator ==(ShortVector2 a, ShortVector2 b) => a._x == b._x && a._y == b._y;
        
        public static bool operator !=(ShortVector2 a, ShortVector2 b) => !(a == b);

        public bool Equals(ShortVector2 other) => this == other;

        /// <summary>
        /// Boxed values compare by component, and null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ShortVector2 v) return Equals(v);
            return false;
        }

        /// <summary>
        /// Hashes both components to match ==, so equal vectors get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_x, _y);

        public override string ToString() => $"({_x}, {_y})";
    }
}
