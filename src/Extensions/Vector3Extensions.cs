/*
 * Helpers for System.Numerics.Vector3: named unit directions with Forward as +z and Up as +y,
 * rotations through matrices or a yaw angle, magnitude clamping, plane projection, distances and
 * index access to components. Each direction property builds a new vector on every read. Most
 * members are extension methods, but Set and GetDistanceSquared are plain static methods called
 * through the class.
 */
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Extensions
{
    public static class Vector3Extensions
    {
        public static Vector3 Up => new(0, 1, 0);
        public static Vector3 Down => new(0, -1, 0);
        public static Vector3 Left => new(-1, 0, 0);
        public static Vector3 Right => new(1, 0, 0);
        public static Vector3 Forward => new(0, 0, 1);
        public static Vector3 Back => new(0, 0, -1);
        public static Vector3 One => new(1, 1, 1);
        public static Vector3 Zero => new(0, 0, 0);

        public static Vector3 Rotate(this Vector3 vector, Quaternion rotation)
        {
            // Create a rotation matrix from the quaternion
            var rotationMatrix = Matrix4x4.CreateFromQuaternion(rotation);
            // Apply the rotation to the vector
            var result = Vector3.Transform(vector, rotationMatrix);
            return result;
        }

        /// <summary>
        /// The angle is in radians about axis.
        /// </summary>
        public static Vector3 Rotate(this Vector3 vector, Vector3 axis, float angle)
        {
            // Create a rotation matrix for the given axis and angle
            var rotationMatrix = Matrix4x4.CreateFromAxisAngle(axis, angle);

            // Apply the rotation to the vector
            var result = Vector3.Transform(vector, rotationMatrix);
            return result;
        }

        /// <summary>
        /// Only the length of angle is used as the rotation in radians and its direction is
        /// ignored, so (0, 3, 4) turns the vector by 5 radians about axis.
        /// </summary>
        public static Vector3 Rotate(this Vector3 vector, Vector3 axis, Vector3 angle)
        {
            // Create a rotation matrix for the given axis and angle
            var rotationMatrix = Matrix4x4.CreateFromAxisAngle(axis, angle.Length());

            // Apply the rotation to the vector
            var result = Vector3.Transform(vector, rotationMatrix);
            return result;
        }

        /// <summary>
        /// Comparing squared lengths avoids a square root, and vectors within the limit, the zero
        /// vector included, come back unchanged. (0, 3, 4) with limit 2 becomes (0, 1.2, 1.6).
        /// </summary>
        public static Vector3 ClampMagnitude(this Vector3 vector, float maxLength)
        {
            if (vector.LengthSquared() > maxLength * maxLength)
            {
                return Vector3.Normalize(vector) * maxLength;
            }

            return vector;
        }

        public static Vector3 Normalized(this Vector3 vector)
        {
            return Vector3.Normalize(vector);
        }

        /// <summary>
        /// Index 0, 1 or 2 reads X, Y or Z; any other index throws IndexOutOfRangeException.
        /// </summary>
        public static float Get(this Vector3 v, int index)
        {
            return index switch
            {
                0 => v.X,
                1 => v.Y,
                2 => v.Z,
                _ => throw new IndexOutOfRangeException()
            };
        }

        /// <summary>
        /// Takes the vector by ref because Vector3 is a value type, so the write lands in the
        /// caller's variable. Bad indices throw as in Get.
        /// </summary>
        public static void Set(ref Vector3 v, int index, float value)
        {
            switch (index)
            {
                case 0: v.X = value; break;
                case 1: v.Y = value; break;
                case 2: v.Z = value; break;
                default:
                {
                    throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Removes the part of move that lies along normal. normal is normalized here, so any
        /// length works: move (1, 2, 3) on normal (0, 5, 0) gives (1, 0, 3).
        /// </summary>
        public static Vector3 ProjectOnPlane(this Vector3 move, Vector3 normal)
        {
            var direction = normal.Normalized();
            return move - direction * Vector3.Dot(move, direction);
        }

        public static float GetDistance(this Vector3 v1, Vector3 v2)
        {
            return (v1 - v2).Length();
        }

        /// <summary>
        /// Skips the square root, which is enough for comparing distances.
        /// </summary>
        public static float GetDistanceSquared(Vector3 v1, Vector3 v2)
        {
            return (v1 - v2).LengthSquared();
        }

        /// <summary>
        /// Yaw rotation about Y with the resulting X negated: yaw 0 maps (x, y, z) to (-x, y, z),
        /// and yaw π/2 maps (1, 0, 0) to (0, 0, 1).
        /// </summary>
        public static Vector3 RotateY(this Vector3 v, float yaw)
        {
            // Precompute cosine and sine of the yaw angle
            var cosYaw = MathF.Cos(yaw);
            var sinYaw = MathF.Sin(yaw);

            // Apply the rotation transformation
            return new Vector3(
                ((v.X * cosYaw) - (v.Z * sinYaw)) * -1,
                v.Y,
                (v.X * sinYaw) + (v.Z * cosYaw)
            );
        }
    }
}
