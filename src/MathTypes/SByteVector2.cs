/*
 * Compact 2D vector storing each component in a signed byte (-128..127), with the same constants
 * and operators as IntVector2; SpawnSystem uses it to carry spawner grid coordinates.
 */
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.MathTypes
{
    public struct SByteVector2 : IEquatable<SByteVector2>
    {
        public static readonly SByteVector2 Zero  = new (0, 0);
        public static readonly SByteVector2 One   = new (1, 1);
        public static readonly SByteVector2 Up    = new (0, -1);
        public static readonly SByteVector2 Down  = new (0, 1);
        public static readonly SByteVector2 Left  = new (-1, 0);
        public static readonly SByteVector2 Right = new (1, 0);

        public sbyte _x;
        public sbyte _y;

        public SByteVector2(sbyte x, sbyte y)
        {
            _x = x;
            _y = y;
        }

        /// <summary>
        /// Components are widened to int before multiplying, so (-128, -128) yields 32768 without
        /// leaving the int range.
        /// </summary>
        public int LengthSquared()
        {
            return _x * _x + _y * _y;
        }

        public int ManhattanLength()
        {
            return (int)MathF.Abs(_x) + (int)MathF.Abs(_y);
        }

        /* Overloaded Operators */
        public static SByteVector2 operator +(SByteVector2 a, SByteVector2 b)
        {
            // C# adds sbytes as int, so each sum is cast back; only results within -128..127 are
            // kept exactly, e.g. 100 + 100 = 200 does not fit in an sbyte.
            return new SByteVector2((sbyte)(a._x + b._x), (sbyte)(a._y + b._y));
        }

        public static SByteVector2 operator -(SByteVector2 a, SByteVector2 b)
        {
            return new SByteVector2((sbyte)(a._x - b._x), (sbyte)(a._y - b._y));
        }

        /// <summary>
        /// Negating -128 gives 128, which lies outside the sbyte range before the cast.
        /// </summary>
        public static SByteVector2 operator -(SByteVector2 v) 
            => new((sbyte)-v._x, (sbyte)-v._y);

        // ints
        public static SByteVector2 operator *(SByteVector2 v, int scalar) 
            => new((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));

        // bytes
        public static SByteVector2 operator *(SByteVector2 v, byte scalar) 
            => new((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));
        
        // sbytes
        public static SByteVector2 operator *(SByteVector2 v, sbyte scalar) 
            => new((sbyte)(v._x * scalar), (sbyte)(v._y * scalar));

        public static SByteVector2 operator *(int scalar, SByteVector2 v) 
            => v * scalar;

        /// <summary>
        /// Division is done in int and truncates toward zero, so (-7, 7) / 2 gives (-3, 3);
        /// dividing by 0 throws DivideByZeroException.
        /// </summary>
        public static SByteVector2 operator /(SByteVector2 v, int scalar) 
            => new((sbyte)(v._x / scalar), (sbyte)(v._y / scalar));

        public static bool operator ==(SByteVector2 a, SByteVector2 b) 
            => a._x == b._x && a._y == b._y;
        
        public static bool operator !=(SByteVector2 a, SByteVector2 b) 
            => !(a == b);

        /* IEquatable<SByteVector2> */
        public bool Equals(SByteVector2 other) => this == other;

        /* Object overrides */
        public override bool Equals(object? obj) => obj is SByteVector2 other && Equals(other);

        /// <summary>
        /// Hash uses the same two fields as ==, so equal vectors land in the same hash bucket.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_x, _y);

        public override string ToString() => $"({_x}, {_y})";
    }
}
