/*
 * Vector2 helpers: named directions with Up as +y, magnitude clamping, normalizing, and a unit
 * direction from a yaw angle.
 */
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Extensions
{
    public static class Vector2Extensions
    {
        public static Vector2 Up => new(0, 1);
        public static Vector2 Down => new(0, -1);
        public static Vector2 Left => new(-1, 0);
        public static Vector2 Right => new(1, 0);
        public static Vector2 One => new(1, 1);
        public static Vector2 Zero => new(0, 0);
        
        /// <summary>
        /// Comparing squared lengths avoids a square root. (3, 4) with limit 2 becomes (1.2, 1.6),
        /// and shorter vectors come back unchanged.
        /// </summary>
        public static Vector2 ClampMagnitude(this Vector2 vector, float maxLength)
        {
            if (vector.LengthSquared() > maxLength * maxLength)
            {
                return Vector2.Normalize(vector) * maxLength;
            }

            return vector;
        }

        public static Vector2 Normalized(this Vector2 vector)
        {
            return Vector2.Normalize(vector);
        }

        /// <summary>
        /// Yaw 0 gives (0, 1) and yaw π/2 gives (1, 0), so the angle turns from +y toward +x.
        /// </summary>
        public static Vector2 FromYaw(float yaw)
        {
            return new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        }
    }
}
