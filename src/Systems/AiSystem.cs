using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using System;
using System.Numerics;
using static Hellmets.Core.ECS.Ai.HellmetStateMachine;
using static Hellmets.Core.ECS.Extensions.Vector2Extensions;

namespace Hellmets.Core.ECS.Systems;

public class AiSystem : SimulationSystem
{
    /// <summary>
    /// Horizontal speed (u/s) below which a walking bot counts as blocked by a box.
    /// </summary>
    private const float BoxBlockedSpeedThreshold = 0.5f;

    /// <summary>Never start a box jump inside this window of the last.</summary>
    private const float BoxJumpCooldown = 1f;

    /// <summary>
    /// World distance from the last progress anchor that counts as real progress.
    /// Measured against an anchor point rather than per tick, so slow drift does
    /// not count as progress.
    /// </summary>
    internal const float ProgressDistance = 0.5f;

    /// <summary>Same-team bodies this close push each other apart.</summary>
    private const float AllySeparationRadius = 1.6f;

    /// <summary>
    /// Scales the yawed separation push before it is added to the walk direction; at 2 a teammate
    /// halfway into the radius (weight 0.5) contributes a push of length 1, as strong as the walk
    /// itself.
    /// </summary>
    private const float AllySeparationStrength = 2f;

    /// <summary>cos/sin of 40°: the push is yawed sideways so a bot goes around a
    /// teammate instead of being shoved straight back.</summary>
    private const float SeparationTurnCos = 0.76604444f;

    private const float SeparationTurnSin = 0.64278764f;

    public AiSystem(int ticksPerSecond) : base(ticksPerSecond)
    {
    }

    /// <summary>
    /// Returns whether the bot jumps this tick. Either a box-blocked jump (stalled next to a box
    /// that is not its own target) or, while attacking with a weapon, a roughly one-in-two hop once
    /// every 256 ticks. Each sets _jumpTimer so the next attempt waits until it runs out.
    /// </summary>
    private bool HandleShouldJump(World world, ref HellmetState hellmet)
    {
        var shouldJump = false;
        // A stalled bot is only treated as blocked while the progress watchdog is already running
        // down (_stateTimer under 1 s of its 2 s), so a brief stop does not trigger a jump.
        if (hellmet._hellmetAi._jumpTimer <= 0f
                        && hellmet._hellmetAi._hasPath
                        && hellmet._boxInRangeId != 0
                        && hellmet._boxInRangeId != hellmet._hellmetAi._targetBoxId
                        && hellmet._isGrounded
                        && hellmet._hellmetAi._stateTimer < 1f)
        {
            var horizontalSpeed = new Vector2(hellmet._linearVelocity.X, hellmet._linearVelocity.Z).Length();
            if (horizontalSpeed < BoxBlockedSpeedThreshold)
            {
                shouldJump = true;
                hellmet._hellmetAi._jumpTimer = BoxJumpCooldown;
            }
        }

        if (!shouldJump && hellmet._hellmetAi._jumpTimer <= 0f
                        && hellmet._hellmetAi._combatState == CombatState.Attacking
                        && hellmet._weaponType != WeaponType.NoWeapon && world._tick % 256 == 0)
        {
            // Deterministic rather than random, so every peer running the same tick reaches the
            // same answer. Position is truncated to whole units before hashing; bit 2 clear gives
            // about half the checks a jump.
            shouldJump = (Algorithms.Hash((uint)hellmet._position.X * 73856093u ^
                                          (uint)hellmet._position.Y * 19349663u ^
                                          (uint)world._tick) & 0b100u) == 0;
            hellmet._hellmetAi._jumpTimer = 0.5f;
        }

        return shouldJump;
    }

    /// <summary>
    /// Steers toward the current path node and advances the index once within 0.3 units
    /// horizontally, or once past it (see IsPastWaypoint). Returns a unit direction, or zero when
    /// there is no graph or the path is used up, which also clears _hasPath.
    /// </summary>
    private Vector2 HandleWalk(World world, ref HellmetState hellmet)
    {
        if (world._pathGraph == null || world._pathNodes == null ||
            hellmet._hellmetAi._pathIndex >= hellmet._hellmetAi._path.Length)
        {
            hellmet._hellmetAi._hasPath = false;
            return Vector2.Zero;
        }

        var targetNode = world._pathNodes[hellmet._hellmetAi._path[hellmet._hellmetAi._pathIndex]];
        // Nodes are grid cells; adding 0.5 aims at the cell centre, e.g. node (3,7) targets x 3.5,
        // z 7.5.
        var targetPoint = new Vector3(targetNode._x + 0.5f, targetNode._height, targetNode._y + 0.5f);
        hellmet._hellmetAi._targetNode = new Vector2(targetNode._x, targetNode._y);
        var worldDirection = targetPoint - hellmet._position;
        var distance = MathF.Sqrt(worldDirection.X * worldDirection.X + worldDirection.Z * worldDirection.Z);

        if (distance < 0.3f || IsPastWaypoint(world, in hellmet, targetNode))
        {
            hellmet._hellmetAi._pathIndex++;
            if (hellmet._hellmetAi._pathIndex >= hellmet._hellmetAi._path.Length)
                hellmet._hellmetAi._hasPath = false;
        }

        var desired = new Vector2(worldDirection.X, worldDirection.Z);
        // Guards against normalizing a zero vector, which would give NaN when the bot stands
        // exactly on the target centre.
        if (distance > 0f) desired = Vector2.Normalize(desired);

        return AvoidAllies(world, in hellmet, desired);
    }

    /// <summary>
    /// An ally standing on a waypoint, or heading for it too, keeps a hellmet off its centre, where
    /// the two would circle it for ever; so a waypoint short of the goal also counts once the
    /// hellmet is past it toward the next one.
    /// </summary>
    private static bool IsPastWaypoint(World world, in HellmetState hellmet, PathNode waypoint)
    {
        var path = hellmet._hellmetAi._path;
        var index = hellmet._hellmetAi._pathIndex;
        if (index + 1 >= path.Length) return false;
        var next = world._pathNodes[path[index + 1]];
        return (next._x - waypoint._x) * (hellmet._position.X - waypoint._x - 0.5f) +
               (next._y - waypoint._y) * (hellmet._position.Z - waypoint._y - 0.5f) > 0f;
    }

    /// <summary>
    /// Two bots pathing to the same place stack into each other. Push away from
    /// any same-team body inside <see cref="AllySeparationRadius"/>. Height-gated:
    /// a teammate on a different level must not deflect someone below.
    /// </summary>
    private static Vector2 AvoidAllies(World world, in HellmetState hellmet, Vector2 move)
    {
        if (move == Vector2.Zero) return move;
        var self = new Vector2(hellmet._position.X, hellmet._position.Z);
        var push = Vector2.Zero;

        for (var i = 0; i < world._hellmetCount; i++)
        {
            var other = world._hellmets[i];
            if (other._id == hellmet._id || other._vehicleId != 0) continue;
            if (!world.AreAllied(other._baseId, hellmet._baseId)) continue;
            if (MathF.Abs(other._position.Y - hellmet._position.Y) > 1f) continue;

            var separation = self - new Vector2(other._position.X, other._position.Z);
            var distanceSquared = separation.LengthSquared();
            var radiusSquared = AllySeparationRadius * AllySeparationRadius;
            // Skips bodies outside the radius and near-coincident ones, where dividing by the tiny
            // distance would blow up the direction.
            if (distanceSquared >= radiusSquared || distanceSquared < 0.0001f) continue;
            var distance = MathF.Sqrt(distanceSquared);
            var away = separation / distance;
            // Linear falloff: 1.0 at contact, 0 at the radius; at 0.8 units apart the weight is
            // 0.5.
            var weight = (AllySeparationRadius - distance) / AllySeparationRadius;
            push += new Vector2(away.X * SeparationTurnCos - away.Y * SeparationTurnSin,
                       away.X * SeparationTurnSin + away.Y * SeparationTurnCos) *
                    weight;
        }

        if (push == Vector2.Zero) return move;
        var blended = move + push * AllySeparationStrength;
        var length = blended.Length();
        // If the push nearly cancels the walk, a sideways step perpendicular to the walk is
        // returned instead of a near-zero vector.
        return length < 0.05f
            ? new Vector2(-move.Y, move.X)
            : blended / length;
    }

    /// <summary>
    /// Watchdog: if the progress timer ran out rather than being re-armed by real
    /// progress, the route is dead: plan again from here to the same goal.
    /// </summary>
    private static void RepathIfStuck(World world, ref HellmetState hellmet)
    {
        if (hellmet._hellmetAi._stateTimer > 0f) return;
        var path = hellmet._hellmetAi._path;
        if (path == null || path.Length == 0) return;
        // The goal is the last node of the current path; re-planning to its cell centre keeps the
        // destination and rebuilds the route.
        var goal = world._pathNodes[path[^1]];
        SetPath(world, ref hellmet, new Vector2(goal._x + 0.5f, goal._y + 0.5f));
        // Re-arms the watchdog so a failed re-plan is not retried on every tick.
        hellmet._hellmetAi._stateTimer = AiStates.StuckTimeout;
    }

    private BoxBuildType PickBotBuildOrder(World world, byte baseId)
    {
        // Changes once per second and is offset by base id so different bot bases pick different
        // orders at the same moment. The negative check keeps the index in range if the sum is
        // ever negative.
        var ordinal = (world._tick / TicksPerSecond + baseId) % BotBuildOrders.Length;
        if (ordinal < 0) ordinal += BotBuildOrders.Length;
        return BotBuildOrders[ordinal];
    }

    // Orders a bot base cycles through.
    private static readonly BoxBuildType[] BotBuildOrders =
    {
        BoxBuildType.QuadStanding, BoxBuildType.QuadFloor, BoxBuildType.DoubleStanding, BoxBuildType.FullBox,
        BoxBuildType.DoubleFloor
    };

    /// <summary>
    /// Applies queued build-order switches to bases, then, for each squad member other than a
    /// human-controlled leader, updates timers, chooses a task, runs its step and emits one
    /// MoveEvent.
    /// </summary>
    public override void HandleEvents(World world, float dt)
    {
        for (var b = 0; b < world._bases.Length; b++)
        {
            ref var @base = ref world._bases[b];
            var baseId = @base._id;
            // No order on a wiped base.
            if (@base._constructionSurfaceDestroyed) continue;
            for (var se = 0; se < world._switchTaskEvents.Count; se++)
            {
                var switchTaskEvent = world._switchTaskEvents[se];
                if (switchTaskEvent._baseId != baseId) continue;
                // A wire byte past the last build shape (N included) must not become the base order.
                if (switchTaskEvent._buildType > BoxBuildType.FullBox) break;
                @base._boxOrderType = switchTaskEvent._buildType;
                break;
            }
        }

        // Without a path graph no bot can plan, so the AI pass is skipped for the whole tick.
        if (world._pathGraph == null || world._pathNodes == null) return;

        for (var i = 0; i < world._bases.Length; i++)
        {
            ref var @base = ref world._bases[i];
            if (@base._activeHellmetIndex == -1) continue;
            var teamLeaderId = @base._hellmetIds[@base._activeHellmetIndex];
            world.GetHellmetById(teamLeaderId, out var teamLeader);
            var isBot = world.IsBot(@base._id);

            // Bots pick their own build order whenever theirs is Free, at most
            // once per interval.
            if (isBot && @base._boxOrderType == BoxBuildType.Free && world._tick >= @base._nextBotOrderTick)
            {
                @base._boxOrderType = PickBotBuildOrder(world, @base._id);
                // 128 ticks between picks, so a base left Free does not pick a new order every
                // tick.
                @base._nextBotOrderTick = world._tick + 128;
            }

            for (var hellmetIndex = 0; hellmetIndex < @base._hellmetCount; hellmetIndex++)
            {
                var isLeader = isBot && hellmetIndex == @base._activeHellmetIndex;
                // On a human base the active hellmet is driven by its player, not here.
                if (!isBot && hellmetIndex == @base._activeHellmetIndex) continue;

                var entityIndex = world.GetHellmetById(@base._hellmetIds[hellmetIndex], out var hellmet);
                if (entityIndex == -1) continue;

                hellmet._hellmetAi._look = Vector2.Zero;
                hellmet._hellmetAi._combatTimer = Math.Max(0f, hellmet._hellmetAi._combatTimer - dt);
                hellmet._hellmetAi._alarmTimer = Math.Max(0f, hellmet._hellmetAi._alarmTimer - dt);
                hellmet._hellmetAi._buildStepTimer = Math.Max(0f, hellmet._hellmetAi._buildStepTimer - dt);
                hellmet._hellmetAi._moveTimer = Math.Max(0f, hellmet._hellmetAi._moveTimer - dt);
                hellmet._hellmetAi._jumpTimer = Math.Max(0f, hellmet._hellmetAi._jumpTimer - dt);

                // Real progress — movement past ProgressDistance since the last
                // re-arm — is what re-arms the watchdog, not _hasPath.
                var ground = new Vector2(hellmet._position.X, hellmet._position.Z);
                // Comparing against a stored anchor instead of the last tick's position means many
                // small steps still count once they add up to 0.5 units.
                if (Vector2.DistanceSquared(ground, hellmet._hellmetAi._progressAnchor) >=
                    ProgressDistance * ProgressDistance)
                {
                    hellmet._hellmetAi._progressAnchor = ground;
                    hellmet._hellmetAi._stateTimer = AiStates.StuckTimeout;
                }
                else
                {
                    hellmet._hellmetAi._stateTimer = Math.Max(0f, hellmet._hellmetAi._stateTimer - dt);
                }

                if (hellmet._vehicleId != 0)
                {
                    hellmet._hellmetAi._buildStep = BuildStep.None;

                    AiStates.DoDriveTank(world, ref hellmet, teamLeader, out var vehicleMove,
                        out var vehicleTop);
                    world._moveEvents.Add(new MoveEvent
                    {
                        HellmetId = hellmet._id,
                        Move = vehicleMove,
                        VehicleTop = vehicleTop
                    });
                    // The hellmet is a copied struct; it must be written back before continuing or
                    // this tick's AI changes are lost.
                    world._hellmets[entityIndex] = hellmet;
                    continue;
                }

                DecideTask(world, @base, ref hellmet, isLeader);

                if (hellmet._hellmetAi._combatState == CombatState.Attacking)
                {
                    AiStates.DoAttack(world, @base, ref hellmet);
                }
                else
                {
                    switch (hellmet._hellmetAi._buildStep)
                    {
                        case BuildStep.None:
                            AiStates.DoFollow(world, ref hellmet, teamLeader);
                            break;

                        case BuildStep.FetchBox:
                            AiStates.DoFetchBox(world, ref hellmet);
                            break;

                        case BuildStep.PickUpBox:
                            AiStates.DoPickUpBox(world, ref hellmet);
                            break;

                        case BuildStep.CarryToSlot:
                            AiStates.DoCarryToSlot(world, @base, ref hellmet);
                            break;

                        case BuildStep.PlaceBox:
                            AiStates.DoPlaceBox(world, @base, ref hellmet);
                            break;

                        case BuildStep.ApproachBox:
                            AiStates.DoApproachBox(world, ref hellmet);
                            break;

                        case BuildStep.SmashBox:
                            AiStates.DoSmashBox(world, ref hellmet);
                            break;
                        case BuildStep.CollectItem:
                            AiStates.DoCollectItem(world, ref hellmet);
                            break;
                        case BuildStep.AwaitVehicle:
                            AiStates.DoAwaitVehicle(world, ref hellmet);
                            break;
                        case BuildStep.EnterVehicle:
                            AiStates.DoEnterVehicle(world, ref hellmet);
                            break;
                    }
                }

                var moveInput = Vector2.Zero;
                var shouldJump = false;
                if (hellmet._hellmetAi._hasPath)
                {
                    // Runs before HandleWalk so a re-planned path is walked in the same tick.
                    RepathIfStuck(world, ref hellmet);
                    moveInput = HandleWalk(world, ref hellmet);
                    shouldJump = HandleShouldJump(world, ref hellmet);
                }

                // Steps that set no look of their own face where the bot walks.
                if (hellmet._hellmetAi._look == Vector2.Zero) hellmet._hellmetAi._look = moveInput;

                world._moveEvents.Add(new MoveEvent
                {
                    HellmetId = hellmet._id, Move = moveInput, Jump = shouldJump, Look = hellmet._hellmetAi._look
                });
                world._hellmets[entityIndex] = hellmet;
            }
        }
    }
}
