using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;

namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// Pure behaviour logic per AI state. Reads/writes the hellmet AI component and
/// emits gameplay events (BoxPickupDrop, ActionEvent, AttackEvent, BoxDestroyEvent)
/// into the world.
/// </summary>
public static class AiStates
{
    // World units.
    private const float LeashDistance = 10f;

    private const float MinDistance = 5f;

    // Deliberate inaccuracy: AI hits engaged targets 30% of the time; otherwise
    // it misses by up to ±20°.
    private const float AiAccuracy = 0.3f;

    private const float AiMissAngle = 20f;

    internal const byte AmmoSeekThreshold = 20;
    internal const byte AmmoSeekTarget = 80;
    internal const byte HealthSeekThreshold = 30;

    // Grace after a pickup/place event before the lull check gets to judge.
    private const float PickupDelay = 0.2f;
    private const float PlaceDelay = 0.2f;

    // Wait before breaking a box that belongs to a base.
    private const float SmashDelay = 1f;

    // How close to the placement spot counts as standing on it.
    private const float PlaceArrivalRadius = 0.35f;
    private const float CollectItemRadius = 4f;
    private const float CollectItemTimeout = 4f;
    private const float AwaitVehicleRadius = 4f;
    private const float AwaitVehicleTimeout = 3f;
    internal const float StuckTimeout = 2f;
    internal const float VehicleSeekRadius = 10f;

    // Tank AI: vehicles have their own drive model, so combat only steers the
    // hull and aims the turret.
    private const float TankCombatRange = 8f;
    private const float TankFollowDistance = 6f;
    private const float TankSteerBand = MathF.PI / 4f; // 45°, drive band
    private const float TankTurretBand = 30f;          // turret yaw band
    private const float TankFireAngle = 8f;            // close enough to fire

    // Squad aggro sphere: a visible enemy within this radius of our bot pulls
    // the whole squad into Combat together (bots only).
    internal const float SquadAggroRadius = 12f;

    // Alerted squads also go for nearby breakables within this radius.
    internal const float StructureAggroRadius = 14f;

    internal static byte GetWeaponAmmoCost(WeaponType weaponType)
        => WeaponCatalog.Get(weaponType).AmmoCost;

    // Box sequence

    /// <summary>
    /// Follows the player: a backout spot off our own base has priority, then
    /// stop within MinDistance. Between MinDistance and LeashDistance an idle bot
    /// stays put; beyond it (or while already moving) it paths to its formation spot.
    /// </summary>
    public static void DoFollow(World world, ref HellmetState hellmet, HellmetState playerHellmet)
    {
        float distToPlayer = hellmet._hellmetAi._distanceToPlayer;
        world.GetBaseById(hellmet._baseId, out BaseState ownBase);
        Vector2 standing = new(hellmet._position.X, hellmet._position.Z);

        // Standing on our own reserved spot: head off it first and stay in Follow.
        if (TryGetBackoutTarget(world, ownBase, standing, out Vector2 backout))
        {
            hellmet._hellmetAi._baseStep = BaseMoveStep.FollowPlayer;
            // An existing path is kept, so the backout target is only computed when no path is
            // active.
            if (!hellmet._hellmetAi._hasPath)
                HellmetStateMachine.SetPath(world, ref hellmet, backout);
            return;
        }

        // Already within arrival distance: stop.
        if (distToPlayer < MinDistance)
        {
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._pathIndex = 0;
            hellmet._hellmetAi._baseStep = BaseMoveStep.Idle;
            return;
        }

        // In the dead zone (MinDistance..LeashDistance) an idle bot does not start moving.
        if (distToPlayer <= LeashDistance && hellmet._hellmetAi._baseStep == BaseMoveStep.Idle)
            return;

        hellmet._hellmetAi._baseStep = BaseMoveStep.FollowPlayer;

        // The formation target is fixed when the path is made. It is not refreshed while the
        // player moves until that path ends.
        if (!hellmet._hellmetAi._hasPath)
            HellmetStateMachine.SetPath(world, ref hellmet, GetFormationTarget(world, hellmet, playerHellmet));
    }

    /// <summary>
    /// Picks the closest unused box and walks to it. A target taken by another
    /// hellmet, owned by a base or towed is dropped and a new one is picked. The
    /// timeout blacklists a box that cannot be reached, for example behind a vehicle.
    /// </summary>
    public static void DoFetchBox(World world, ref HellmetState hellmet)
    {
        // Still holding a box (pickup request pending or already applied).
        if (hellmet._carryingBoxId != 0)
        {
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.CarryToSlot;
            return;
        }

        // Drop a lost target (taken by another hellmet or already collected).
        if (hellmet._hellmetAi._targetBoxId != 0)
        {
            // A target box is dropped once it is gone, held by a hellmet, owned by a base or being
            // towed.
            if (world.GetBoxById(hellmet._hellmetAi._targetBoxId, out BoxState targetBox) == StatusCode.BoxNotFound
                || targetBox._hellmetId != 0
                || targetBox._baseId != 0
                || world.IsBoxTowed(targetBox._id))
            {
                hellmet._hellmetAi._targetBoxId = 0;
                hellmet._hellmetAi._hasPath = false;
            }
        }

        if (hellmet._hellmetAi._targetBoxId == 0)
        {
            // The blacklist holds only one box. A new timeout replaces the previous ignored box.
            if (world.GetClosestUnusedBox(hellmet, out BoxState closest, hellmet._hellmetAi._ignoreBoxId) == StatusCode.BoxNotFound)
            {
                hellmet._hellmetAi._buildStep = BuildStep.None;
                return;
            }
            hellmet._hellmetAi._targetBoxId = closest._id;
            hellmet._hellmetAi._hasPath = false;
            // A new target gets a 2 s reach timer. Keeping an existing target does not reset it.
            hellmet._hellmetAi._stateTimer = StuckTimeout;
        }

        if (world.GetBoxById(hellmet._hellmetAi._targetBoxId, out BoxState box) == StatusCode.BoxNotFound)
            return;

        Vector2 boxPos = new(box._position.X, box._position.Z);
        Vector2 delta = boxPos - new Vector2(hellmet._position.X, hellmet._position.Z);
        hellmet._hellmetAi._look = delta;

        // A box is in pickup range: stop and request the pickup.
        if (hellmet._hellmetAi._boxInRangeToPickupId != 0)
        {
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._buildStepTimer = PickupDelay;
            hellmet._hellmetAi._buildStep = BuildStep.PickUpBox;
            return;
        }

        if (hellmet._hellmetAi._stateTimer <= 0f)
        {
            // Timeout: the box could not be reached - blacklist it and pick another
            // one next tick.
            hellmet._hellmetAi._ignoreBoxId = hellmet._hellmetAi._targetBoxId;
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // Path to the box unless already next to it.
        if (!hellmet._hellmetAi._hasPath && delta.LengthSquared() > 1f)
            HellmetStateMachine.SetPath(world, ref hellmet, boxPos);
    }

    public static void DoPickUpBox(World world, ref HellmetState hellmet)
    {
        hellmet._hellmetAi._hasPath = false;

        // Pickup already applied - carry toward the slot.
        if (hellmet._carryingBoxId != 0)
        {
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._ignoreBoxId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.CarryToSlot;
            return;
        }

        // The box in range is gone: pick another one.
        if (hellmet._hellmetAi._boxInRangeToPickupId == 0)
        {
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.FetchBox;
            return;
        }

        // Send the pickup request once the lull has passed unconfirmed.
        if (hellmet._hellmetAi._buildStepTimer <= 0f)
            world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = hellmet._id });
    }

    /// <summary>
    /// Carry a box home: walk to the nearest placement standing spot of our own base
    /// and retarget when a different slot becomes the closest. Lost carry goes back
    /// to fetching; no spot at all or a timeout drops the box.
    /// </summary>
    public static void DoCarryToSlot(World world, BaseState playerBase, ref HellmetState hellmet)
    {
        if (hellmet._carryingBoxId == 0)
        {
            hellmet._hellmetAi._buildStep = BuildStep.FetchBox;
            return;
        }

        Vector2 standing = new(hellmet._position.X, hellmet._position.Z);
        // The standing spot is what the hellmet walks to. The spot and slot index are saved for
        // placement when it arrives.
        if (playerBase.GetClosestPlacementStandingSpot(standing, out Vector2 spot, out int slotIndex) is not { } destination)
        {
            // Nowhere to carry: drop the box.
            world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = hellmet._id });
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // Arrival uses the squared distance. With a radius of 0.35 the hellmet must be within
        // 0.1225 squared units.
        if (Vector2.DistanceSquared(standing, destination) <= PlaceArrivalRadius * PlaceArrivalRadius)
        {
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._placementSpot = spot;
            hellmet._hellmetAi._placementSlot = slotIndex;
            hellmet._hellmetAi._buildStepTimer = PlaceDelay;
            hellmet._hellmetAi._buildStep = BuildStep.PlaceBox;
            return;
        }

        // Carried too long without landing: drop the box.
        if (hellmet._hellmetAi._stateTimer <= 0f)
        {
            world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = hellmet._id });
            hellmet._hellmetAi._placementSpot = Vector2.Zero;
            hellmet._hellmetAi._placementSlot = -1;
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // A different slot became the closest (or the path was lost): head there.
        if (slotIndex != hellmet._hellmetAi._placementSlot || !hellmet._hellmetAi._hasPath)
        {
            hellmet._hellmetAi._placementSlot = slotIndex;
            hellmet._hellmetAi._placementSpot = spot;
            HellmetStateMachine.SetPath(world, ref hellmet, destination);
        }
    }

    // Placement: hold still and look at the slot, then send the drop once the lull has passed.
    public static void DoPlaceBox(World world, BaseState playerBase, ref HellmetState hellmet)
    {
        hellmet._hellmetAi._hasPath = false;

        if (hellmet._carryingBoxId == 0)
        {
            hellmet._hellmetAi._buildStep = BuildStep.FetchBox;
            return;
        }

        hellmet._hellmetAi._look = hellmet._hellmetAi._placementSpot - new Vector2(hellmet._position.X, hellmet._position.Z);

        // During the PlaceDelay grace the hellmet only turns to the slot. The drop is sent once
        // the timer runs out.
        if (hellmet._hellmetAi._buildStepTimer > 0f)
            return;

        world._boxPickupDropEvents.Add(new BoxPickupDropEvent { _hellmetId = hellmet._id });
        hellmet._hellmetAi._placementSpot = Vector2.Zero;
        hellmet._hellmetAi._placementSlot = -1;
        hellmet._hellmetAi._buildStep = BuildStep.None;
    }

    /// <summary>
    /// Walk to the target box and look at it. Once a matching box is in range (a free
    /// box for a free target, a box of the same base otherwise) switch to smashing it;
    /// base boxes wait SmashDelay first. A timeout blacklists the box.
    /// </summary>
    public static void DoApproachBox(World world, ref HellmetState hellmet)
    {
        if (world.GetBoxById(hellmet._hellmetAi._targetBoxId, out BoxState box) == StatusCode.BoxNotFound)
        {
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        Vector2 boxPos = new(box._position.X, box._position.Z);
        Vector2 delta = boxPos - new Vector2(hellmet._position.X, hellmet._position.Z);
        hellmet._hellmetAi._look = delta;

        bool freeBox = box._baseId == 0;
        // A free target only switches to a free-type box in range. A base target switches to any
        // box of the same base, and the target id changes to that box.
        if (hellmet._boxInRangeId != 0 && world.GetBoxById(hellmet._boxInRangeId, out BoxState inRange) != StatusCode.BoxNotFound
            && (freeBox
                ? inRange._boxBuildType == BoxBuildType.Free
                : inRange._baseId == box._baseId))
        {
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._targetBoxId = inRange._id;
            // Free boxes are smashed at once. Base boxes wait SmashDelay first.
            hellmet._hellmetAi._buildStepTimer = freeBox ? 0f : SmashDelay;
            hellmet._hellmetAi._buildStep = BuildStep.SmashBox;
            return;
        }

        // Distance to the closest point of the box footprint.
        float halfWidth = box._sizeX ? 1f : 0.5f;
        float halfDepth = box._sizeZ ? 1f : 0.5f;
        float footprintMinX = box._position.X - halfWidth;
        float footprintMaxX = box._position.X + halfWidth;
        float footprintMinZ = box._position.Z - halfDepth;
        float footprintMaxZ = box._position.Z + halfDepth;
        // Closest point on the footprint - the box tile itself once inside it.
        float pointX = Math.Clamp(hellmet._position.X, footprintMinX, footprintMaxX);
        float pointZ = Math.Clamp(hellmet._position.Z, footprintMinZ, footprintMaxZ);
        float deltaX = pointX - hellmet._position.X;
        float deltaZ = pointZ - hellmet._position.Z;
        float distanceSq = deltaX * deltaX + deltaZ * deltaZ;
        // Timeout: the box could not be reached - blacklist it and look for another.
        if (hellmet._hellmetAi._stateTimer <= 0f)
        {
            hellmet._hellmetAi._ignoreBoxId = hellmet._hellmetAi._targetBoxId;
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // The path goes to the box centre but is skipped once within 1 unit of the footprint edge.
        // A hellmet inside the footprint has distance 0.
        if (!hellmet._hellmetAi._hasPath && distanceSq > 1f)
            HellmetStateMachine.SetPath(world, ref hellmet, boxPos);
    }

    /// <summary>
    /// Hold still and look at the box until the smash delay has passed, then send the
    /// destroy event. A box whose reward is a vehicle leads to AwaitVehicle, any other
    /// to CollectItem.
    /// </summary>
    public static void DoSmashBox(World world, ref HellmetState hellmet)
    {
        hellmet._hellmetAi._hasPath = false;

        if (world.GetBoxById(hellmet._hellmetAi._targetBoxId, out BoxState box) == StatusCode.BoxNotFound)
        {
            hellmet._hellmetAi._targetBoxId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        hellmet._hellmetAi._look = new Vector2(box._position.X - hellmet._position.X, box._position.Z - hellmet._position.Z);

        if (hellmet._hellmetAi._buildStepTimer > 0f)
            return;

        // The destroy event and the step change happen on the same tick. The reward check below
        // uses the box state read before the destroy.
        world._boxDestroyEvents.Add(new BoxDestroyEvent { _hellmetId = hellmet._id });
        hellmet._hellmetAi._targetBoxId = 0;
        hellmet._hellmetAi._ignoreBoxId = 0;

        // The reward kind is known from the box build type.
        if (world._weaponSet.GetReward(box._boxBuildType).Kind == BoxRewardKind.Vehicle)
        {
            hellmet._hellmetAi._buildStepTimer = AwaitVehicleTimeout;
            hellmet._hellmetAi._buildStep = BuildStep.AwaitVehicle;
            return;
        }

        hellmet._hellmetAi._buildStepTimer = CollectItemTimeout;
        hellmet._hellmetAi._buildStep = BuildStep.CollectItem;
    }

    /// <summary>
    /// The broken box should yield a vehicle: wait for a free vehicle nearby and go
    /// enter it. On timeout give up.
    /// </summary>
    public static void DoAwaitVehicle(World world, ref HellmetState hellmet)
    {
        if (world.GetClosestFreeVehicle(hellmet, AwaitVehicleRadius, out VehicleState vehicle) != StatusCode.VehicleNotFound)
        {
            hellmet._hellmetAi._targetVehicleId = vehicle._id;
            hellmet._hellmetAi._hasPath = false;
            // Entering gets its own 2 s timer in _stateTimer. The 3 s AwaitVehicleTimeout runs on
            // _buildStepTimer.
            hellmet._hellmetAi._stateTimer = StuckTimeout;
            hellmet._hellmetAi._buildStep = BuildStep.EnterVehicle;
            return;
        }

        if (hellmet._hellmetAi._buildStepTimer <= 0f)
        {
            hellmet._hellmetAi._buildStep = BuildStep.None;
        }
    }

    /// <summary>
    /// Walk to the nearest item within CollectItemRadius that our weapon can pick up;
    /// the server resolves the actual take. With no such item give up after a short
    /// grace, and always on timeout.
    /// </summary>
    public static void DoCollectItem(World world, ref HellmetState hellmet)
    {
        if (hellmet._hellmetAi._buildStepTimer <= 0f)
        {
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        Vector2 standing = new(hellmet._position.X, hellmet._position.Z);
        int itemIndex = -1;
        float bestSq = CollectItemRadius * CollectItemRadius;
        for (int i = 0; i < world._itemCount; i++)
        {
            if (!WeaponCatalog.CanPickUp(hellmet._weaponType, world._items[i]._itemType))
                continue;
            float distanceSq = Vector2.DistanceSquared(new Vector2(world._items[i]._position.X, world._items[i]._position.Z), standing);
            // The search starts at the radius squared, so items at or beyond CollectItemRadius
            // never qualify.
            if (distanceSq >= bestSq)
                continue;
            bestSq = distanceSq;
            itemIndex = i;
        }

        if (itemIndex == -1)
        {
            // CollectItemTimeout is 4, so with no item in reach the hellmet gives up once 0.5 s
            // have passed since the smash.
            if (hellmet._hellmetAi._buildStepTimer < 3.5f)
                hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        Vector2 itemPos = new(world._items[itemIndex]._position.X, world._items[itemIndex]._position.Z);
        hellmet._hellmetAi._look = itemPos - standing;
        // The path is skipped within 0.5 units, where the item is close enough for the server to
        // take.
        if (!hellmet._hellmetAi._hasPath && Vector2.DistanceSquared(itemPos, standing) > 0.25f)
            HellmetStateMachine.SetPath(world, ref hellmet, itemPos);
    }

    /// <summary>
    /// Walk to the target vehicle and, once it is in range, send an action event to
    /// enter it. A vehicle taken by someone else ends the step; a timeout blacklists it.
    /// </summary>
    public static void DoEnterVehicle(World world, ref HellmetState hellmet)
    {
        // Already seated: clear the claim.
        if (hellmet._vehicleId != 0)
        {
            hellmet._hellmetAi._targetVehicleId = 0;
            hellmet._hellmetAi._ignoreVehicleId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // A vehicle already taken by someone else ends the step without a blacklist. Only the
        // timeout blacklists.
        if (world.GetVehicleById(hellmet._hellmetAi._targetVehicleId, out VehicleState vehicle) == StatusCode.VehicleNotFound
            || vehicle._hellmetId != 0)
        {
            hellmet._hellmetAi._targetVehicleId = 0;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        Vector2 vehiclePos = new(vehicle._position.X, vehicle._position.Z);
        Vector2 delta = vehiclePos - new Vector2(hellmet._position.X, hellmet._position.Z);
        hellmet._hellmetAi._look = delta;

        if (hellmet._hellmetAi._stateTimer <= 0f)
        {
            hellmet._hellmetAi._ignoreVehicleId = hellmet._hellmetAi._targetVehicleId;
            hellmet._hellmetAi._targetVehicleId = 0;
            hellmet._hellmetAi._hasPath = false;
            hellmet._hellmetAi._buildStep = BuildStep.None;
            return;
        }

        // In range: request to enter.
        if (hellmet._vehicleInRangeId == vehicle._id)
        {
            // The action event is re-sent on every tick while in range, until _vehicleId shows the
            // hellmet seated.
            world._actionEvents.Add(new ActionEvent { _hellmetId = hellmet._id });
            hellmet._hellmetAi._hasPath = false;
            return;
        }

        if (!hellmet._hellmetAi._hasPath && delta.LengthSquared() > 1f)
            HellmetStateMachine.SetPath(world, ref hellmet, vehiclePos);
    }

    // Tank driver AI: steers the hull toward the nearest enemy while engaging, else
    // toward the formation spot, aims the turret at the nearest enemy and fires when
    // it is in range, aimed and in sight.
    public static void DoDriveTank(World world, ref HellmetState hellmet, HellmetState playerHellmet, out Vector2 move, out Vector2 vehicleTop)
    {
        move = Vector2.Zero;
        vehicleTop = Vector2.Zero;

        if (world.GetVehicleById(hellmet._vehicleId, out VehicleState vehicle) == StatusCode.VehicleNotFound)
            return;

        Vector2 hullPosition = new(vehicle._position.X, vehicle._position.Z);
        bool foundEnemy = TryGetNearestEnemy(world, in hellmet, out Vector2 hostilePosition);
        float hostileDistance = foundEnemy ? Vector2.Distance(hullPosition, hostilePosition) : float.MaxValue;
        // Engage during combat, with the player in aggro range or a close enemy,
        // and always for bots; otherwise hold formation.
        bool engaging = (foundEnemy && (hellmet._hellmetAi._combatTimer > 0f || hellmet._hellmetAi._playerInAggroRange || hostileDistance <= 10f))
            || (foundEnemy && world.IsBot(hellmet._baseId));
        Vector2 target = engaging ? hostilePosition : GetFormationTarget(world, hellmet, playerHellmet);
        float preferredRange = engaging ? TankCombatRange : TankFollowDistance;

        Vector2 delta = target - hullPosition;
        float distance = delta.Length();

        // Chassis forward in world space.
        float rotation = vehicle._rotationBottom * MathF.PI / 180f;
        Vector2 forward = new(MathF.Sin(rotation), MathF.Cos(rotation));

        // Guards the division below when the hull already sits on the target. In that case move
        // stays zero.
        if (distance > 0.000001f)
        {
            Vector2 toTarget = delta / distance;
            // 2D cross = sin(angle to target); negate into the steer sign convention.
            float cross = forward.X * toTarget.Y - forward.Y * toTarget.X;
            float dot = forward.X * toTarget.X + forward.Y * toTarget.Y;
            // Only give gas when the target is roughly ahead; otherwise turn first.
            float steer = Math.Clamp(-MathF.Atan2(cross, dot) / TankSteerBand, -1f, 1f);
            // A dot above 0.5 means the target is within about 60° of forward, so the tank never
            // drives off at a wide angle while still turning.
            float gas = distance > preferredRange && dot > 0.5f ? 1f : 0f;

            // Below 60% of the preferred range the tank reverses. With TankCombatRange 8 it backs
            // up when closer than 4.8.
            if (engaging && distance < preferredRange * 0.6f)
                gas = -0.6f; // too close: back off

            move = new Vector2(steer, gas);
        }

        if (!foundEnemy)
            return;

        // Turret aim.
        Vector2 toEnemy = hostilePosition - hullPosition;
        // Skips the turret aim when the enemy sits on the hull, since the bearing is undefined
        // there.
        if (hostileDistance < 0.000001f)
            return;

        // Atan2(X, Y) measures from +Z, matching the forward vector built from _rotationBottom
        // with sin for X and cos for Z.
        float worldAngle = MathF.Atan2(toEnemy.X, toEnemy.Y) * 180f / MathF.PI; // 0 = +Z ("up")
        // Turret yaw is relative to the hull, so both the hull and the current turret yaw are
        // subtracted from the world bearing. The result is wrapped to -180..180 so the turret
        // turns the short way.
        float turretError = NormalizeAngle(worldAngle - vehicle._rotationBottom - vehicle._rotationTop.X);
        // Proportional turret command that saturates beyond the band. For example an error of 15°
        // gives 0.5, and any error of 30° or more gives full speed.
        vehicleTop = new Vector2(Math.Clamp(turretError / TankTurretBand, -1f, 1f), 0f);

        // Fixed 10-unit fire range, separate from TankCombatRange, which only sets the driving
        // distance.
        if (hostileDistance > 10f)
            return;
        if (Math.Abs(turretError) > TankFireAngle)
            return;
        if (!HasLineOfSight(world, vehicle._position, hostilePosition))
            return;
        world._attackEvents.Add(new AttackEvent { _hellmetId = hellmet._id, _playerId = hellmet._baseId });
    }

    /// <summary>
    /// The loops wrap any finite angle into -180..180 and keep 180 itself as +180.
    /// </summary>
    private static float NormalizeAngle(float degrees)
    {
        while (degrees > 180f) degrees -= 360f;
        while (degrees < -180f) degrees += 360f;
        return degrees;
    }

    // Combat on foot: move around the nearest enemy at the weapon's preferred range,
    // aim at it (with deliberate inaccuracy) and fire when in range and in sight.
    public static void DoAttack(World world, BaseState playerBase, ref HellmetState hellmet)
    {
        bool foundEnemy = TryGetNearestEnemy(world, in hellmet, out Vector2 enemy, out bool isHouse);

        if (!foundEnemy)
        {
            hellmet._hellmetAi._combatState = CombatState.None;
            hellmet._hellmetAi._hasPath = false;
            return;
        }

        Vector2 hellmetPos = new(hellmet._position.X, hellmet._position.Z);
        Vector2 delta = enemy - hellmetPos;
        float distance = delta.Length();
        float preferredRange = GetPreferredRange(hellmet._weaponType);

        // Reposition periodically while fighting (not just when a path is lost).
        if (hellmet._hellmetAi._moveTimer <= 0f || !hellmet._hellmetAi._hasPath)
        {
            Vector2 moveTarget = GetCombatMoveTarget(world, hellmetPos, enemy, distance, preferredRange);
            // Keeps the target inside the map so the path target is a valid cell. The -2 margin
            // matches the clamp in IsFreeTarget.
            moveTarget.X = Math.Clamp(moveTarget.X, 0, world._width - 2);
            moveTarget.Y = Math.Clamp(moveTarget.Y, 0, world._height - 2);
            HellmetStateMachine.SetPath(world, ref hellmet, moveTarget);

            // Next reposition after a pseudo-random 0.5..2.5 s.
            uint cellHash = Algorithms.Hash((uint)(hellmetPos.X + moveTarget.X) * 73856093u ^ (uint)(hellmetPos.Y + moveTarget.Y) * 19349663u ^ (uint)world._tick);
            // Hash ratio 0..1 scaled by 2 and shifted by 0.5. A hash ratio of 0.25 gives a 1 s
            // wait.
            hellmet._hellmetAi._moveTimer = 0.5f + cellHash / (float)uint.MaxValue * 2f;
        }

        hellmet._hellmetAi._look = GetAimDirection(hellmet, enemy);

        // Houses are shot without a line-of-sight check.
        if (distance > GetMaxRange(hellmet._weaponType))
            return;

        if (!isHouse && !HasLineOfSight(world, hellmet._position, enemy))
            return;

        world._attackEvents.Add(new AttackEvent { _hellmetId = hellmet._id, _playerId = hellmet._baseId });
    }

    /// <summary>
    /// Nearest enemy worth chasing: enemy hellmets or, for hellmets that can damage
    /// structures (see <see cref="CanDamageStructures"/>), another base's standing
    /// house or tower.
    /// </summary>
    private static bool TryGetNearestEnemy(World world, in HellmetState hellmet, out Vector2 enemyPos)
        => TryGetNearestEnemy(world, in hellmet, out enemyPos, out _);

    private static bool TryGetNearestEnemy(World world, in HellmetState hellmet, out Vector2 enemyPos, out bool isHouse)
    {
        enemyPos = Vector2.Zero;
        isHouse = false;
        float bestDistanceSq = float.MaxValue;
        bool found = false;
        Vector2 hellmetPos = new(hellmet._position.X, hellmet._position.Z);

        for (int i = 0; i < world._hellmetCount; i++)
        {
            HellmetState enemy = world._hellmets[i];
            // Skips itself and every allied base, so only enemy hellmets are considered.
            if (enemy._id == hellmet._id || world.AreAllied(enemy._baseId, hellmet._baseId))
                continue;
            Vector2 enemyPosLocal = new(enemy._position.X, enemy._position.Z);
            float distanceSq = Vector2.DistanceSquared(hellmetPos, enemyPosLocal);
            if (distanceSq >= bestDistanceSq)
                continue;
            bestDistanceSq = distanceSq;
            enemyPos = enemyPosLocal;
            found = true;
        }

        // Structures only count for hellmets that can damage them.
        bool canBreak = CanDamageStructures(in hellmet);
        // Enemy houses and towers.
        for (int i = 0; i < world._baseCount; i++)
        {
            ref BaseState otherBase = ref world._bases[i];
            // Houses and towers are skipped entirely when the hellmet cannot damage structures, so
            // a hellmet with no weapon and no vehicle only targets hellmets.
            if (!canBreak || world.AreAllied(otherBase._id, hellmet._baseId))
                continue;
            if (!otherBase.HasStandingHouse)
                continue;
            Vector2 housePos = new(otherBase._baseHousePosition._x, otherBase._baseHousePosition._y);
            float distanceSq = Vector2.DistanceSquared(hellmetPos, housePos);
            // All three loops share one best distance, so a house or tower wins only if it is
            // strictly closer than every hellmet found so far.
            if (distanceSq >= bestDistanceSq)
                continue;
            bestDistanceSq = distanceSq;
            enemyPos = housePos;
            isHouse = true;
            found = true;
        }
        for (int i = 0; i < world._towerCount; i++)
        {
            TowerState tower = world._towers[i];
            if (!canBreak || world.AreAllied(tower._ownerId, hellmet._baseId))
                continue;
            Vector2 towerPos = new(tower._position.X, tower._position.Z);
            float distanceSq = Vector2.DistanceSquared(hellmetPos, towerPos);
            if (distanceSq >= bestDistanceSq)
                continue;
            bestDistanceSq = distanceSq;
            enemyPos = towerPos;
            // Towers clear isHouse, so a tower is still shot only with line of sight.
            isHouse = false;
            found = true;
        }

        return found;
    }

    // A vehicle or any weapon can damage structures.
    internal static bool CanDamageStructures(in HellmetState hellmet)
        => hellmet._vehicleId != 0 || hellmet._weaponType != WeaponType.None;

    private static float GetPreferredRange(WeaponType weaponType)
        => WeaponCatalog.Get(weaponType).AiPreferredRange;

    private static float GetMaxRange(WeaponType weaponType)
        => WeaponCatalog.Get(weaponType).AiMaxRange;

    /// <summary>
    /// Keeps the weapon's preferred distance from the enemy. Too far (or too
    /// close) it closes/backs off to exactly preferredRange; in range it strafes
    /// to a point on a circle around the enemy. The target point is recomputed
    /// periodically in DoAttack so the strafe direction changes over time.
    /// </summary>
    private static Vector2 GetCombatMoveTarget(World world, Vector2 hellmetPos, Vector2 enemyPos, float distance, float preferredRange)
    {
        Vector2 toEnemy = enemyPos - hellmetPos;
        float length = toEnemy.Length();

        if (length < 0.000001f)
            return hellmetPos;

        // Hysteresis band: between 0.6× and 1.3× of the preferred range the bot circles instead of
        // closing in. With a preferred range of 10 it circles anywhere from 6 to 13.
        if (distance > preferredRange * 1.3f || distance < preferredRange * 0.6f)
            return enemyPos - (toEnemy / length) * preferredRange;

        // The circle angle depends only on the current position and tick. Calling this again from
        // the same spot on another tick gives a different point.
        return GetRandomPointOnCircle(enemyPos, hellmetPos, world._tick, preferredRange);
    }

    /// <summary>
    /// True when no heightmap sample along the straight line from the hellmet exceeds
    /// its eye level (1 unit above its position): a hill between shooter and target
    /// breaks the shot.
    /// </summary>
    internal static bool HasLineOfSight(World world, Vector3 from, Vector2 target)
    {
        Vector2 origin = new(from.X, from.Z);
        Vector2 toTarget = target - origin;
        float distance = toTarget.Length();
        if (distance < 0.000001f)
            return true;

        Vector2 direction = toTarget / distance;
        // Eye level is one unit above the shooter. A target standing higher than that is not
        // checked against its own height.
        float eyeHeight = from.Y + 1f;
        // With steps of 0.5 at least one sample falls in every whole-unit cell the line crosses.
        // The first sample sits at 0.5 so the shooter's own cell is not tested against itself.
        const float step = 0.5f; // < 1 world unit (tile): no layer skipped
        // The target cell itself is never sampled, because the loop stops short of the full
        // distance.
        for (float travelled = step; travelled < distance; travelled += step)
        {
            Vector2 sample = origin + direction * travelled;
            if (world.GetMapHeight(sample.X, sample.Y) > eyeHeight)
                return false;
        }
        return true;
    }

    private static Vector2 GetAimDirection(HellmetState hellmet, Vector2 enemyPos)
    {
        Vector2 direction = enemyPos - new Vector2(hellmet._position.X, hellmet._position.Z);
        // Seed mixes the hellmet id with its last attack tick, so the roll stays the same until
        // the next shot is fired and differs between bots firing on the same tick. The +1 keeps a
        // tick of 0 from zeroing that half of the seed.
        uint hash = hellmet._id * 668265263u ^ (uint)((hellmet._lastAttackAtTick + 1) * -1640531535);

        // Hit roll: ~30% of the time the shot is on target, otherwise off by
        // up to ±AiMissAngle.
        if (Algorithms.Hash(hash) / (float)uint.MaxValue < AiAccuracy)
            return direction;

        // Maps a second hash from 0..1 onto -1..1 and then to radians, so the miss is spread
        // evenly over ±AiMissAngle. For example a hash ratio of 0.75 gives 0.5 × 20° = 10°.
        float angle = (Algorithms.Hash(hash ^ 2654435769u) / (float)uint.MaxValue * 2f - 1f) * AiMissAngle * (MathF.PI / 180f);
        float sinA = MathF.Sin(angle);
        float cosA = MathF.Cos(angle);
        // Standard 2D rotation by the miss angle. The length of direction is kept, only its
        // heading changes.
        return new Vector2(direction.X * cosA - direction.Y * sinA, direction.X * sinA + direction.Y * cosA);
    }

    public static Vector2 GetRandomPointOnCircle(Vector2 center, Vector2 currentPos, int tick, float radius)
    {
        // Position + tick hash so the point changes per tick and position.
        uint hash = Algorithms.Hash((uint)currentPos.X * 73856093u ^ (uint)currentPos.Y * 19349663u ^ (uint)tick);
        float angle = hash / (float)uint.MaxValue * MathF.PI * 2f;
        return center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
    }

    /// <summary>
    /// Formation spot next to the target: the hellmet's slot in its base picks one of
    /// the diagonal offsets; a spot on our own reserved ground is replaced by its
    /// backout target.
    /// </summary>
    public static Vector2 GetFormationTarget(World world, HellmetState hellmet, HellmetState target)
    {
        world.GetBaseById(hellmet._baseId, out BaseState ownBase);
        int slot = -1;
        for (int i = 0; i < ownBase._hellmetIds.Length; i++)
        {
            if (hellmet._id == ownBase._hellmetIds[i])
            {
                slot = i;
                break;
            }
        }

        Vector2 targetPos = new(target._position.X, target._position.Z);
        // The base slot index picks one of four diagonal offsets of 2 units. A fifth hellmet wraps
        // around to the first offset. A hellmet not listed in its base stands on the target
        // itself.
        Vector2 formationPos = slot == -1 ? targetPos : targetPos + FormationOffsets[slot % FormationOffsets.Length];
        if (TryGetBackoutTarget(world, ownBase, formationPos, out Vector2 backout))
            return backout;
        return formationPos;
    }

    public static readonly Vector2[] FormationOffsets =
    [
        new(-2f, -2f),
        new(2f, -2f),
        new(-2f, 2f),
        new(2f, 2f),
    ];

    private static readonly Vector2[] s_backoutSides =
    [
        Vector2.UnitY,
        Vector2.UnitX,
        -Vector2.UnitY,
        -Vector2.UnitX,
    ];

    // Spot to step to when standing on our own base's reserved ground.
    private static bool TryGetBackoutTarget(World world, BaseState ownBase, Vector2 position, out Vector2 target)
    {
        if (!ownBase.GetBackoutPosition(position, out target))
            return false;

        // If the backout spot is blocked, stand on the closest free spot of a ring
        // around the construction point instead; with none free keep the original spot.
        if (IsFreeTarget(world, target))
            return true;

        Vector2 mainBase = new(ownBase._constructionSurface._x, ownBase._constructionSurface._y);
        float bestDistanceSq = float.MaxValue;
        for (int i = 0; i < s_backoutSides.Length; i++)
        {
            // Ring candidates sit 2.5 units from the construction point along +Y, +X, -Y and -X.
            // The one nearest the original position wins.
            Vector2 candidate = mainBase + s_backoutSides[i] * 2.5f;
            if (!IsFreeTarget(world, candidate))
                continue;
            float distanceSq = Vector2.DistanceSquared(position, candidate);
            if (distanceSq >= bestDistanceSq)
                continue;
            bestDistanceSq = distanceSq;
            target = candidate;
        }

        // Returns true even when no ring spot is free. The target then still holds the blocked
        // backout spot.
        return true;
    }

    private static bool IsFreeTarget(World world, Vector2 point)
    {
        // Without path nodes every point counts as free.
        if (world._pathNodes == null)
            return true;
        // The -2 upper bound keeps the cell index inside the grid for points on or past the map
        // edge.
        int x = Math.Clamp((int)MathF.Floor(point.X), 0, world._width - 2);
        int y = Math.Clamp((int)MathF.Floor(point.Y), 0, world._height - 2);
        return !world._pathNodes[world.CoordToIndex(x, y)]._blocked;
    }
}
