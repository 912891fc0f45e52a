using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Utils;

public static class Physics
{
    public static bool CheckCylinderFootprint(Vector3 position, float radius, float groundHeight, Vector3 linearVelocity) => throw new NotImplementedException();
    public static bool PointInVehicleFootprint(Vector3 point, Vector3 vehiclePosition, float vehicleRotationBottomDeg, float halfWidth, float halfLength, float margin) => throw new NotImplementedException();
    public static bool CapsuleVsCapsule(Vector3 p0, Vector3 p1, float radius0, Vector3 center1, float radius1, out float t) => throw new NotImplementedException();
    public static bool ResolveCapsuleCapsule_PushOut(Vector3 posA, float radiusA, Vector3 posB, float radiusB, out Vector3 normal, out float overlap) => throw new NotImplementedException();
    public static bool CapsuleVsAABB(Vector3 p0, Vector3 p1, float radius, Vector3 boxCenter, Vector3 boxHalfExtents, out float t, out Vector3 hitNormal) => throw new NotImplementedException();
    public static bool ResolveCapsuleAABB_PushOut(ref Vector3 position, float radius, Vector3 boxCenter, float boxHalfSize, out Vector3 normal, out float depth) => throw new NotImplementedException();
    public static bool ResolveCapsuleAABB_PushOut(ref Vector3 position, float radius, Vector3 min, Vector3 max, out Vector3 normal, out float depth) => throw new NotImplementedException();
    public static bool ResolveCapsuleVehicle_PushOut(Vector3 position, float radius, Vector3 vehiclePosition, float vehicleRotationBottomDeg, float halfWidth, float halfLength, out Vector3 normal, out float depth) => throw new NotImplementedException();
    public static bool SphereVsAABB(Vector3 center, float radius, Vector3 boxCenter, Vector3 boxHalfExtents, out Vector3 normal, out float overlap) => throw new NotImplementedException();
    public static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 capsuleA, Vector3 capsuleB, float radius, float maxDistance, out float hitDistance) => throw new NotImplementedException();
    public static bool RayVehicle(Vector3 origin, Vector3 direction, Vector3 vehiclePosition, float vehicleRotationBottomDeg, float maxDistance, out float hitDistance) => throw new NotImplementedException();
}
