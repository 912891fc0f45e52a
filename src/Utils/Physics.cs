using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Utils;

/// <summary>
/// Collision tests for upright bodies. Everything works in the XZ plane unless its name says 3D
/// (SphereVsAABB, the rays). Push-out normals are unit XZ vectors pointing from the obstacle to the
/// body; the caller moves the body by normal * depth and strips the velocity into the contact, so
/// no method here moves a position itself. Vehicle yaw is in degrees with forward (sin, 0, cos).
/// </summary>
public static class Physics
{
    /// <summary>
    /// Feet this little above the ground still stand on it, so walking down a gentle slope does not
    /// leave the ground every tick.
    /// </summary>
    private const float StepTolerance = 0.2f;

    /// <summary>
    /// Vehicle body height for rays: a vehicle is hit from its base up to 2 units above it.
    /// </summary>
    private const float VehicleHeight = 2f;

    private const float VehicleHalfWidth = 0.8f;
    private const float VehicleHalfLength = 1f;

    private const float Epsilon = 0.000001f;

    /// <summary>
    /// True when the feet touch the ground: at or below groundHeight, or within a small step above
    /// it. Never while rising, so a jump is not snapped back to the ground.
    /// </summary>
    public static bool CheckCylinderFootprint(Vector3 position, float radius, float groundHeight, Vector3 linearVelocity)
    {
        if (linearVelocity.Y > 0f)
            return false;

        return position.Y <= groundHeight + StepTolerance;
    }

    public static bool PointInVehicleFootprint(Vector3 point, Vector3 vehiclePosition, float vehicleRotationBottomDeg,
        float halfWidth, float halfLength, float margin)
    {
        ToVehicleSpace(point - vehiclePosition, vehicleRotationBottomDeg, out var side, out var ahead);
        return MathF.Abs(side) <= halfWidth + margin && MathF.Abs(ahead) <= halfLength + margin;
    }

    /// <summary>
    /// Swept circle from p0 to p1 against a resting circle. t is the fraction of the move at first
    /// contact, 0 when the two already overlap.
    /// </summary>
    public static bool CapsuleVsCapsule(Vector3 p0, Vector3 p1, float radius0, Vector3 center1, float radius1, out float t)
    {
        t = 0f;
        var reach = radius0 + radius1;
        var offset = new Vector2(p0.X - center1.X, p0.Z - center1.Z);
        var move = new Vector2(p1.X - p0.X, p1.Z - p0.Z);

        var c = offset.LengthSquared() - reach * reach;
        if (c <= 0f)
            return true;

        var a = move.LengthSquared();
        if (a < Epsilon)
            return false;

        var b = Vector2.Dot(offset, move);
        var discriminant = b * b - a * c;
        if (discriminant < 0f)
            return false;

        t = (-b - MathF.Sqrt(discriminant)) / a;
        return t >= 0f && t <= 1f;
    }

    public static bool ResolveCapsuleCapsule_PushOut(Vector3 posA, float radiusA, Vector3 posB, float radiusB,
        out Vector3 normal, out float overlap)
    {
        var offset = new Vector3(posA.X - posB.X, 0f, posA.Z - posB.Z);
        var distance = offset.Length();
        overlap = radiusA + radiusB - distance;
        if (overlap <= 0f)
        {
            normal = Vector3.Zero;
            overlap = 0f;
            return false;
        }

        // Bodies on the same spot have no direction between them; +X keeps the result the same on
        // every peer.
        normal = distance > Epsilon ? offset / distance : Vector3.UnitX;
        return true;
    }

    /// <summary>
    /// Swept circle from p0 to p1 against a box (XZ), as a point against the box grown by the
    /// radius with rounded corners. hitNormal points out of the face (or corner) crossed first; a
    /// body that only touches it, or moves along or away from it, is not hit. A move that starts
    /// inside crosses no face, so it gets t 0 and a zero normal and is left to the push-out.
    /// </summary>
    public static bool CapsuleVsAABB(Vector3 p0, Vector3 p1, float radius, Vector3 boxCenter, Vector3 boxHalfExtents,
        out float t, out Vector3 hitNormal)
    {
        t = 0f;
        hitNormal = Vector3.Zero;
        var move = p1 - p0;
        var min = boxCenter - boxHalfExtents;
        var max = boxCenter + boxHalfExtents;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;

        var fromBox = new Vector2(p0.X - Math.Clamp(p0.X, min.X, max.X), p0.Z - Math.Clamp(p0.Z, min.Z, max.Z));
        if (fromBox.LengthSquared() < radius * radius)
            return true;

        if (!ClipSlab(p0.X, move.X, min.X - radius, max.X + radius, ref enter, ref exit) ||
            !ClipSlab(p0.Z, move.Z, min.Z - radius, max.Z + radius, ref enter, ref exit))
            return false;

        if (exit < 0f || enter > 1f)
            return false;

        // Where the square grown box is met beyond the box on both axes, the rounded one may be met
        // later or missed: the body meets the corner itself.
        t = MathF.Max(enter, 0f);
        var contact = p0 + move * t;
        var nearest = new Vector3(Math.Clamp(contact.X, min.X, max.X), 0f, Math.Clamp(contact.Z, min.Z, max.Z));
        if (nearest.X != contact.X && nearest.Z != contact.Z)
        {
            if (!CapsuleVsCapsule(p0, p1, radius, nearest, 0f, out t))
                return false;
            contact = p0 + move * t;
        }

        hitNormal = Vector3.Normalize(new Vector3(contact.X - nearest.X, 0f, contact.Z - nearest.Z));
        return Vector3.Dot(move, hitNormal) < 0f;
    }

    public static bool ResolveCapsuleAABB_PushOut(ref Vector3 position, float radius, Vector3 boxCenter, float boxHalfSize,
        out Vector3 normal, out float depth)
    {
        var half = new Vector3(boxHalfSize);
        return ResolveCapsuleAABB_PushOut(ref position, radius, boxCenter - half, boxCenter + half, out normal, out depth);
    }

    /// <summary>
    /// Circle against the box's XZ rectangle. A centre inside the rectangle leaves by the nearest
    /// face, pushed by its distance to that face plus the radius.
    /// </summary>
    public static bool ResolveCapsuleAABB_PushOut(ref Vector3 position, float radius, Vector3 min, Vector3 max,
        out Vector3 normal, out float depth)
    {
        var closest = new Vector2(Math.Clamp(position.X, min.X, max.X), Math.Clamp(position.Z, min.Z, max.Z));
        var outside = new Vector2(position.X, position.Z) - closest;
        var distance = outside.Length();

        if (distance > Epsilon)
        {
            depth = radius - distance;
            normal = depth > 0f ? new Vector3(outside.X / distance, 0f, outside.Y / distance) : Vector3.Zero;
            if (depth > 0f)
                return true;

            depth = 0f;
            return false;
        }

        PushOutOfBox(new Vector3(position.X, 0f, position.Z), new Vector3(min.X, 0f, min.Z), new Vector3(max.X, 0f, max.Z),
            out normal, out depth);
        depth += radius;
        return true;
    }

    /// <summary>
    /// Circle against the vehicle's oriented footprint rectangle.
    /// </summary>
    public static bool ResolveCapsuleVehicle_PushOut(Vector3 position, float radius, Vector3 vehiclePosition,
        float vehicleRotationBottomDeg, float halfWidth, float halfLength, out Vector3 normal, out float depth)
    {
        ToVehicleSpace(position - vehiclePosition, vehicleRotationBottomDeg, out var side, out var ahead);
        var local = new Vector3(side, 0f, ahead);
        var min = new Vector3(-halfWidth, 0f, -halfLength);
        var max = new Vector3(halfWidth, 0f, halfLength);

        if (!ResolveCapsuleAABB_PushOut(ref local, radius, min, max, out var localNormal, out depth))
        {
            normal = Vector3.Zero;
            return false;
        }

        GetVehicleAxes(vehicleRotationBottomDeg, out var sideAxis, out var forwardAxis);
        normal = sideAxis * localNormal.X + forwardAxis * localNormal.Z;
        return true;
    }

    /// <summary>
    /// 3D sphere against a box. A centre inside the box leaves by the nearest face.
    /// </summary>
    public static bool SphereVsAABB(Vector3 center, float radius, Vector3 boxCenter, Vector3 boxHalfExtents,
        out Vector3 normal, out float overlap)
    {
        var min = boxCenter - boxHalfExtents;
        var max = boxCenter + boxHalfExtents;
        var outside = center - Vector3.Clamp(center, min, max);
        var distance = outside.Length();

        if (distance > Epsilon)
        {
            overlap = radius - distance;
            if (overlap <= 0f)
            {
                normal = Vector3.Zero;
                overlap = 0f;
                return false;
            }

            normal = outside / distance;
            return true;
        }

        PushOutOfBox(center, min, max, out normal, out overlap);
        overlap += radius;
        return true;
    }

    /// <summary>
    /// Distance along a unit direction to the first point of the capsule (segment a-b grown by the
    /// radius); 0 when the origin is inside it.
    /// </summary>
    public static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 capsuleA, Vector3 capsuleB, float radius,
        float maxDistance, out float hitDistance)
    {
        var axis = capsuleB - capsuleA;
        var axisLength = axis.Length();
        var axisDirection = axisLength > Epsilon ? axis / axisLength : Vector3.UnitY;
        var fromA = origin - capsuleA;

        var along = Math.Clamp(Vector3.Dot(fromA, axisDirection), 0f, axisLength);
        if ((fromA - axisDirection * along).LengthSquared() <= radius * radius)
        {
            hitDistance = 0f;
            return true;
        }

        var best = float.PositiveInfinity;
        RaySphere(origin, direction, capsuleA, radius, ref best);
        RaySphere(origin, direction, capsuleB, radius, ref best);

        // The side of the cylinder: the ray and the origin with their parts along the axis removed.
        var directionAcross = direction - axisDirection * Vector3.Dot(direction, axisDirection);
        var originAcross = fromA - axisDirection * Vector3.Dot(fromA, axisDirection);
        var a = directionAcross.LengthSquared();
        if (a > Epsilon)
        {
            var b = Vector3.Dot(directionAcross, originAcross);
            var c = originAcross.LengthSquared() - radius * radius;
            var discriminant = b * b - a * c;
            if (discriminant >= 0f)
            {
                var t = (-b - MathF.Sqrt(discriminant)) / a;
                var height = Vector3.Dot(fromA + direction * t, axisDirection);
                if (t >= 0f && height >= 0f && height <= axisLength && t < best)
                    best = t;
            }
        }

        hitDistance = best;
        return best <= maxDistance;
    }

    /// <summary>
    /// Distance along a unit direction to the vehicle's body: its footprint (half width 0.8, half
    /// length 1) from its base up to 2 units; 0 when the origin is inside it.
    /// </summary>
    public static bool RayVehicle(Vector3 origin, Vector3 direction, Vector3 vehiclePosition, float vehicleRotationBottomDeg,
        float maxDistance, out float hitDistance)
    {
        var offset = origin - vehiclePosition;
        ToVehicleSpace(offset, vehicleRotationBottomDeg, out var side, out var ahead);
        ToVehicleSpace(direction, vehicleRotationBottomDeg, out var sideStep, out var aheadStep);
        return RayAABB(new Vector3(side, offset.Y, ahead), new Vector3(sideStep, direction.Y, aheadStep),
            new Vector3(-VehicleHalfWidth, 0f, -VehicleHalfLength),
            new Vector3(VehicleHalfWidth, VehicleHeight, VehicleHalfLength), maxDistance, out hitDistance);
    }

    /// <summary>
    /// Distance along a unit direction to a box (3D); 0 when the origin is inside it.
    /// </summary>
    public static bool RayAABB(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, float maxDistance,
        out float hitDistance)
    {
        hitDistance = 0f;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        if (!ClipSlab(origin.X, direction.X, min.X, max.X, ref enter, ref exit) ||
            !ClipSlab(origin.Y, direction.Y, min.Y, max.Y, ref enter, ref exit) ||
            !ClipSlab(origin.Z, direction.Z, min.Z, max.Z, ref enter, ref exit))
            return false;

        if (exit < 0f)
            return false;

        hitDistance = MathF.Max(enter, 0f);
        return hitDistance <= maxDistance;
    }

    /// <summary>
    /// Narrows [enter, exit], the part of the line origin + t * step inside all slabs so far, to the
    /// slab min..max on one axis. False when the line misses the slab.
    /// </summary>
    private static bool ClipSlab(float origin, float step, float min, float max, ref float enter, ref float exit)
    {
        if (MathF.Abs(step) < Epsilon)
            return origin >= min && origin <= max;

        var near = (min - origin) / step;
        var far = (max - origin) / step;
        if (near > far)
            (near, far) = (far, near);

        enter = MathF.Max(enter, near);
        exit = MathF.Min(exit, far);
        return enter <= exit;
    }

    private static void RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, ref float best)
    {
        var offset = origin - center;
        var b = Vector3.Dot(offset, direction);
        var discriminant = b * b - (offset.LengthSquared() - radius * radius);
        if (discriminant < 0f)
            return;

        var t = -b - MathF.Sqrt(discriminant);
        if (t >= 0f && t < best)
            best = t;
    }

    /// <summary>
    /// For a point inside a box: the normal of the nearest face and the distance to it. On a tie
    /// the earlier face in X-, X+, Y-, Y+, Z-, Z+ order wins. Flat boxes (min.Y == max.Y) are
    /// never left through Y.
    /// </summary>
    private static void PushOutOfBox(Vector3 point, Vector3 min, Vector3 max, out Vector3 normal, out float depth)
    {
        normal = -Vector3.UnitX;
        depth = point.X - min.X;
        TakeNearerFace(max.X - point.X, Vector3.UnitX, ref normal, ref depth);
        if (max.Y > min.Y)
        {
            TakeNearerFace(point.Y - min.Y, -Vector3.UnitY, ref normal, ref depth);
            TakeNearerFace(max.Y - point.Y, Vector3.UnitY, ref normal, ref depth);
        }

        TakeNearerFace(point.Z - min.Z, -Vector3.UnitZ, ref normal, ref depth);
        TakeNearerFace(max.Z - point.Z, Vector3.UnitZ, ref normal, ref depth);
    }

    private static void TakeNearerFace(float distance, Vector3 faceNormal, ref Vector3 normal, ref float depth)
    {
        if (distance >= depth)
            return;

        depth = distance;
        normal = faceNormal;
    }

    /// <summary>
    /// Splits an XZ offset into its parts along the vehicle's side (right) and forward axes.
    /// </summary>
    private static void ToVehicleSpace(Vector3 offset, float vehicleRotationBottomDeg, out float side, out float ahead)
    {
        GetVehicleAxes(vehicleRotationBottomDeg, out var sideAxis, out var forwardAxis);
        side = offset.X * sideAxis.X + offset.Z * sideAxis.Z;
        ahead = offset.X * forwardAxis.X + offset.Z * forwardAxis.Z;
    }

    private static void GetVehicleAxes(float vehicleRotationBottomDeg, out Vector3 sideAxis, out Vector3 forwardAxis)
    {
        var yaw = vehicleRotationBottomDeg * (MathF.PI / 180f);
        var sin = MathF.Sin(yaw);
        var cos = MathF.Cos(yaw);
        forwardAxis = new Vector3(sin, 0f, cos);
        sideAxis = new Vector3(cos, 0f, -sin);
    }
}
