using System.Numerics;
using Hellmets.Core.ECS.Utils;
using Xunit;

namespace Hellmets.Core.Tests;

/// <summary>
/// The branches of Physics and Algorithms that movement, towing and projectiles rest on.
/// </summary>
public class PhysicsTests
{
    [Fact]
    public void GroundedOnlyWhenNotRisingAndFeetNearTheGround()
    {
        Assert.True(Physics.CheckCylinderFootprint(new Vector3(0f, 1f, 0f), 0.5f, 1f, Vector3.Zero));
        Assert.True(Physics.CheckCylinderFootprint(new Vector3(0f, 0.5f, 0f), 0.5f, 1f, -Vector3.UnitY));
        Assert.False(Physics.CheckCylinderFootprint(new Vector3(0f, 1f, 0f), 0.5f, 1f, Vector3.UnitY));
        Assert.False(Physics.CheckCylinderFootprint(new Vector3(0f, 2f, 0f), 0.5f, 1f, Vector3.Zero));
    }

    [Fact]
    public void SweptCirclesReportFirstContactOrOverlap()
    {
        // Moving 4 units along X toward a circle at x 3: contact at x 2, half way.
        Assert.True(Physics.CapsuleVsCapsule(Vector3.Zero, new Vector3(4f, 0f, 0f), 0.5f, new Vector3(3f, 0f, 0f), 0.5f, out var t));
        Assert.Equal(0.5f, t, 4);
        // Already overlapping.
        Assert.True(Physics.CapsuleVsCapsule(Vector3.Zero, Vector3.UnitX, 0.5f, new Vector3(0.5f, 0f, 0f), 0.5f, out t));
        Assert.Equal(0f, t);
        // Passing beside it, or stopping short.
        Assert.False(Physics.CapsuleVsCapsule(Vector3.Zero, new Vector3(4f, 0f, 0f), 0.5f, new Vector3(2f, 0f, 2f), 0.5f, out _));
        Assert.False(Physics.CapsuleVsCapsule(Vector3.Zero, new Vector3(1f, 0f, 0f), 0.5f, new Vector3(3f, 0f, 0f), 0.5f, out _));
    }

    [Fact]
    public void CirclePushOutPointsFromObstacleToBody()
    {
        Assert.True(Physics.ResolveCapsuleCapsule_PushOut(new Vector3(0f, 5f, 0.8f), 0.5f, Vector3.Zero, 0.5f, out var normal, out var overlap));
        Assert.Equal(Vector3.UnitZ, normal);
        Assert.Equal(0.2f, overlap, 4);
        Assert.False(Physics.ResolveCapsuleCapsule_PushOut(new Vector3(0f, 0f, 1.2f), 0.5f, Vector3.Zero, 0.5f, out _, out _));
    }

    [Fact]
    public void BoxPushOutFromOutsideAndFromInside()
    {
        var outside = new Vector3(1.3f, 0f, 0f);
        Assert.True(Physics.ResolveCapsuleAABB_PushOut(ref outside, 0.5f, Vector3.Zero, 1f, out var normal, out var depth));
        Assert.Equal(Vector3.UnitX, normal);
        Assert.Equal(0.2f, depth, 4);
        Assert.Equal(1.3f, outside.X);

        // A centre inside leaves through the nearest face (here -Z), by its distance plus the radius.
        var inside = new Vector3(0.2f, 0f, -0.7f);
        Assert.True(Physics.ResolveCapsuleAABB_PushOut(ref inside, 0.5f, new Vector3(-1f), new Vector3(1f), out normal, out depth));
        Assert.Equal(-Vector3.UnitZ, normal);
        Assert.Equal(0.8f, depth, 4);

        var far = new Vector3(3f, 0f, 0f);
        Assert.False(Physics.ResolveCapsuleAABB_PushOut(ref far, 0.5f, Vector3.Zero, 1f, out _, out _));
    }

    [Fact]
    public void SweptCircleAgainstBoxGivesTheFaceCrossed()
    {
        Assert.True(Physics.CapsuleVsAABB(new Vector3(-3f, 0f, 0f), new Vector3(1f, 0f, 0f), 0.5f, Vector3.Zero,
            new Vector3(0.5f), out var t, out var normal));
        Assert.Equal(0.5f, t, 4);
        Assert.Equal(-Vector3.UnitX, normal);

        // Starting inside crosses no face; moving away misses.
        Assert.True(Physics.CapsuleVsAABB(Vector3.Zero, Vector3.UnitX, 0.5f, Vector3.Zero, new Vector3(0.5f), out t, out normal));
        Assert.Equal(Vector3.Zero, normal);
        Assert.False(Physics.CapsuleVsAABB(new Vector3(-2f, 0f, 0f), new Vector3(-3f, 0f, 0f), 0.5f, Vector3.Zero,
            new Vector3(0.5f), out _, out _));

        // Moving along a face at contact distance is no hit; passing near a corner meets its
        // rounded edge, later than the square grown box would and at a slant.
        Assert.False(Physics.CapsuleVsAABB(new Vector3(2f, 0f, 1f), new Vector3(-2f, 0f, 1f), 0.5f, Vector3.Zero,
            new Vector3(0.5f), out _, out _));
        Assert.True(Physics.CapsuleVsAABB(new Vector3(2f, 0f, 0.8f), new Vector3(0f, 0f, 0.8f), 0.5f, Vector3.Zero,
            new Vector3(0.5f), out t, out normal));
        Assert.Equal(0.55f, t, 4);
        Assert.Equal(0.8f, normal.X, 4);
        Assert.Equal(0.6f, normal.Z, 4);
    }

    [Fact]
    public void VehicleFootprintTurnsWithItsYaw()
    {
        var point = new Vector3(1.3f, 0f, 0f);
        // Yaw 0: 1.3 to the side is past half width 0.8 plus margin 0.4.
        Assert.False(Physics.PointInVehicleFootprint(point, Vector3.Zero, 0f, 0.8f, 1f, 0.4f));
        // Yaw 90: the same point lies 1.3 ahead, inside half length 1 plus margin.
        Assert.True(Physics.PointInVehicleFootprint(point, Vector3.Zero, 90f, 0.8f, 1f, 0.4f));

        Assert.True(Physics.ResolveCapsuleVehicle_PushOut(new Vector3(1.1f, 0f, 0f), 0.5f, Vector3.Zero, 0f, 0.8f, 1f,
            out var normal, out var depth));
        Assert.Equal(1f, normal.X, 4);
        Assert.Equal(0.2f, depth, 4);
    }

    [Fact]
    public void RaysMeasureTheDistanceToCapsulesAndVehicles()
    {
        var a = new Vector3(5f, 0.5f, 0f);
        var b = new Vector3(5f, 1.5f, 0f);
        Assert.True(Physics.RayCapsule(new Vector3(0f, 1f, 0f), Vector3.UnitX, a, b, 0.5f, 10f, out var distance));
        Assert.Equal(4.5f, distance, 4);
        Assert.False(Physics.RayCapsule(new Vector3(0f, 1f, 0f), Vector3.UnitX, a, b, 0.5f, 4f, out _));
        Assert.False(Physics.RayCapsule(new Vector3(0f, 1f, 2f), Vector3.UnitX, a, b, 0.5f, 10f, out _));

        // Hull yawed 90 degrees: its long side faces the ray, 1 unit from its centre.
        Assert.True(Physics.RayVehicle(new Vector3(0f, 1f, 0f), Vector3.UnitX, new Vector3(5f, 0f, 0f), 90f, 10f, out distance));
        Assert.Equal(4f, distance, 4);
        Assert.False(Physics.RayVehicle(new Vector3(0f, 3f, 0f), Vector3.UnitX, new Vector3(5f, 0f, 0f), 90f, 10f, out _));
    }

    [Fact]
    public void ItemsAreShovedSidewaysOutOfBoxes()
    {
        Assert.True(Physics.SphereVsAABB(new Vector3(0.8f, 0f, 0f), 0.5f, Vector3.Zero, new Vector3(0.5f), out var normal, out var overlap));
        Assert.Equal(Vector3.UnitX, normal);
        Assert.Equal(0.2f, overlap, 4);
        Assert.False(Physics.SphereVsAABB(new Vector3(2f, 0f, 0f), 0.5f, Vector3.Zero, new Vector3(0.5f), out _, out _));
    }
}
