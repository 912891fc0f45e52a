/*
 * Applies each queued MoveEvent, including those the AI system adds, to the hellmet it names. A
 * hellmet on foot turns its sanitized stick into horizontal velocity, using ground and air
 * acceleration and a speed cap. It also gets a buffered jump with coyote time, and a yaw from its
 * look vector. For a hellmet in a vehicle, four clamped axes are copied onto the vehicle as
 * throttle, steering, turret and gun input.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.Types;
using System;
using System.Numerics;

namespace Hellmets.Core.ECS.Systems;

public class MoveSystem : SimulationSystem
{
    public MoveSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    /// <summary>
    /// MoveEvent axes arrive off the wire: a hostile client can ship NaN or a
    /// magnitude past 1. NaN and infinity collapse to a still stick; finite
    /// values are clamped.
    /// </summary>
    private static float SanitizeAxis(float value)
    {
        if (!float.IsFinite(value)) return 0f;
        return Math.Clamp(value, -1f, 1f);
    }

    /// <summary>
    /// Any non-finite component zeroes the whole stick. Otherwise its magnitude is clamped to 1,
    /// unlike SanitizeAxis, which clamps each axis on its own.
    /// </summary>
    private static Vector2 SanitizeStick(Vector2 value)
    {
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y)) return Vector2.Zero;
        return value.ClampMagnitude(1f);
    }

    public override void HandleEvents(World world, float dt)
    {
        for (var i = 0; i < world._moveEvents.Count; i++)
        {
            var moveEvent = world._moveEvents[i];
            var entityIndex = world.GetHellmetById(moveEvent.HellmetId, out var hellmet);
            if (entityIndex == -1) continue;

            // Being crushed while carrying drops the box.
            if (hellmet._isCrushed && hellmet._carryingBoxId != 0)
                world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = hellmet._id });

            if (hellmet._vehicleId == 0)
            {
                var move = SanitizeStick(moveEvent.Move);
                var inputDirection = new Vector3(move.X, 0f, move.Y);

                // Supers are 30% faster.
                var horizontalSpeed = hellmet._isSuper ? 11.049999f : 8.5f;
                var desiredVelocity = inputDirection * horizontalSpeed;

                var currentVelocity = new Vector3(hellmet._linearVelocity.X, 0f, hellmet._linearVelocity.Z);

                var baseAcceleration = hellmet._isGrounded ? 80f : 35f;

                // The sign of 0 is 0, so this 1.5x boost covers reversing on X and also starting
                // or stopping on X; Z is not compared.
                if (hellmet._isGrounded && MathF.Sign(currentVelocity.X) != MathF.Sign(desiredVelocity.X))
                {
                    baseAcceleration *= 1.5f;
                }

                // Airborne with the stick released, acceleration drops to 35 × 0.3 = 10.5, so a
                // jump keeps most of its momentum.
                if (!hellmet._isGrounded && inputDirection.LengthSquared() < 0.01f)
                {
                    baseAcceleration *= 0.3f;
                }

                var velocityDelta = desiredVelocity - currentVelocity;
                var maxChange = baseAcceleration * dt;
                // Velocity moves toward the target by at most acceleration × dt: with dt 0.05 on
                // the ground, that is 4 u/s per tick.
                var clampedDelta = velocityDelta.ClampMagnitude(maxChange);
                currentVelocity += clampedDelta;

                if (!hellmet._isGrounded)
                {
                    // Air drag: with dt 0.05, each airborne tick keeps 92.5% of horizontal speed.
                    currentVelocity *= 1f - 1.5f * dt;
                }

                var carryDivider = hellmet._carryingBoxId != 0 ? 2f : 1f;
                var maxSpeed = horizontalSpeed / carryDivider;
                // Crushed hellmets crawl.
                if (hellmet._isCrushed) maxSpeed = 1.5f;
                // Carrying halves the cap, from 8.5 to 4.25, and a crushed hellmet is held to 1.5
                // whatever it carries.
                if (currentVelocity.LengthSquared() > maxSpeed * maxSpeed)
                {
                    currentVelocity = currentVelocity.ClampMagnitude(maxSpeed);
                }

                hellmet._linearVelocity.X = currentVelocity.X;
                hellmet._linearVelocity.Z = currentVelocity.Z;

                // Jump press buffers 0.1 s and a valid window (on the ground, or
                // off a ledge within 0.1 s) cashes it in — so a press a tick too
                // early still jumps the landing instead of needing a re-press on
                // the exact grounded tick. Coyote time only refills while
                // grounded, so there is no air-jump.
                if (moveEvent.Jump && !hellmet._jumpHeldLastFrame &&
                    !hellmet._isOverSlidingTile && !hellmet._isCrushed)
                {
                    // Only a fresh press arms the buffer. Holding Jump is recorded in
                    // _jumpHeldLastFrame and does not re-arm it.
                    hellmet._jumpBuffer = 0.1f;
                }

                hellmet._jumpHeldLastFrame = moveEvent.Jump;
                // The buffer shrinks by dt in the same tick it is armed, so a press stays live for
                // less than 0.1 s of ticks.
                hellmet._jumpBuffer -= dt;
                hellmet._jumpBuffer = MathF.Max(0f, hellmet._jumpBuffer);

                if (hellmet._isGrounded)
                {
                    hellmet._coyoteTime = 0.1f;
                    hellmet._jumping = false;
                }
                else
                {
                    hellmet._coyoteTime -= dt;
                }

                if (hellmet._jumpBuffer > 0f && hellmet._coyoteTime > 0f)
                {
                    // With both windows open, the hellmet launches at 12 u/s and both windows are
                    // emptied, so one press gives one jump and only the ground refills coyote
                    // time.
                    hellmet._linearVelocity.Y = 12f;
                    hellmet._jumping = true;
                    hellmet._jumpBuffer = 0f;
                    hellmet._coyoteTime = 0f;
                }

                // Variable-height jump: releasing while still rising cuts it off.
                if (!moveEvent.Jump && hellmet._linearVelocity.Y > 0)
                {
                    // Each tick without Jump while rising keeps 40% of upward speed: 12 becomes
                    // 4.8, then 1.92.
                    hellmet._linearVelocity.Y *= 0.4f;
                }

                var lookDirection = new Vector3(moveEvent.Look.X, 0, moveEvent.Look.Y);
                // Atan2(X, Y) gives yaw 0 for look (0, 1) and π/2 for (1, 0); a near-zero look
                // leaves the last yaw unchanged.
                if (lookDirection.LengthSquared() > 0.000001f)
                    hellmet._yaw = MathF.Atan2(moveEvent.Look.X, moveEvent.Look.Y);

                world._hellmets[entityIndex] = hellmet;
            }
            else
            {
                var vehicleIndex = world.GetVehicleById(hellmet._vehicleId, out var vehicleState);
                if (vehicleIndex != -1)
                {
                    // Each axis is clamped on its own, so a vehicle stick of (1, 1) stays (1, 1).
                    vehicleState._throttle = SanitizeAxis(moveEvent.Move.Y);
                    vehicleState._steering = SanitizeAxis(moveEvent.Move.X);
                    vehicleState._turretInput = SanitizeAxis(moveEvent.VehicleTop.X);
                    vehicleState._gunInput = SanitizeAxis(moveEvent.VehicleTop.Y);
                    world._vehicles[vehicleIndex] = vehicleState;
                }
            }
        }
    }
}
