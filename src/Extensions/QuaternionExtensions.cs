using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Extensions
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// Angle in radians between two unit rotations, in [0, π]. Taking abs(dot) makes q and -q
        /// count as the same rotation.
        /// </summary>
        public static float Angle(this Quaternion a, Quaternion b)
        {
            // Compute the dot product
            var dot = a.X * b.X + a.Y * b.Y +
                      a.Z * b.Z + a.W * b.W;

            // Clamp the dot product to the range [-1, 1] to avoid numerical issues
            dot = Math.Clamp(dot, -1.0f, 1.0f);

            // 2 * acos(abs(dot)) returns the angle in radians
            var angle = 2.0f * MathF.Acos(MathF.Abs(dot));

            return angle;
        }
        
        /// <summary>
        /// Rotation of yaw radians about +Y. For example, yaw π gives (0, 1, 0, ~0).
        /// </summary>
        public static Quaternion FromYaw(float yaw)
        {
            // Half angle for quaternion
            var halfYaw = yaw * 0.5f;

            // Compute sine and cosine of the half angle
            var sinHalfYaw = MathF.Sin(halfYaw);
            var cosHalfYaw = MathF.Cos(halfYaw);

            // Yaw is around the Y-axis
            return new Quaternion(0, sinHalfYaw, 0, cosHalfYaw);
        }

        /// <summary>
        /// Rotates v by q without building a matrix. The result is only a pure rotation when q is
        /// unit length.
        /// </summary>
        public static Vector3 Multiply(this Quaternion q, Vector3 v)
        {
            // Convert quaternion to vector (ignore w component)
            var qv = new Vector3(q.X, q.Y, q.Z);

            // Compute uv, which is twice the cross product of qv and v
            var uv = 2.0f * Vector3.Cross(qv, v);

            // Compute the final rotated vector
            return v + (q.W * uv) + Vector3.Cross(qv, uv);
        }
    }
}
