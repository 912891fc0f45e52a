using System;
using System.Collections.Generic;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;

namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// Path planning and the task choices that AiStates never makes itself: entering and leaving
/// combat, and starting a new task from BuildStep.None.
/// </summary>
public static class HellmetStateMachine
{
    private const float DiagonalCost = 1.4142135f;

    /// <summary>
    /// A* over the path graph from the hellmet's cell to the target's cell. The path holds the node
    /// indices after the start, ending at the goal (only the goal when both are the same cell).
    /// Equal costs are broken by node index, so every peer plans the same path. When the goal
    /// cannot be reached, _hasPath is left false.
    /// </summary>
    public static void SetPath(World world, ref HellmetState hellmet, Vector2 target)
    {
        ref var ai = ref hellmet._hellmetAi;
        ai._hasPath = false;
        ai._pathIndex = 0;
        if (world._pathGraph == null || world._pathNodes == null)
            return;

        var start = CellOf(world, hellmet._position.X, hellmet._position.Z);
        var goal = CellOf(world, target.X, target.Y);
        var path = FindPath(world, start, goal);
        if (path == null)
            return;

        ai._path = path;
        ai._hasPath = true;
    }

    /// <summary>
    /// Combat first: Attacking while an enemy is in aggro range (for bots also one that any squad
    /// member sees within SquadAggroRadius, or an enemy structure within StructureAggroRadius) or
    /// while the combat or alarm timer runs, as long as the weapon can still fire; None otherwise.
    /// Out of combat, a hellmet without a task takes the first that applies: fetch ammo or health
    /// from a free box when low, cash in its bot base's finished build (any bot of the base on
    /// foot, since a driver never gets here), fetch a box for an open slot of the base's order,
    /// enter a free vehicle nearby, top its ammo up.
    /// </summary>
    public static void DecideTask(World world, BaseState playerBase, ref HellmetState hellmet, bool isLeader)
    {
        ref var ai = ref hellmet._hellmetAi;
        var usesAmmo = AiStates.GetWeaponAmmoCost(hellmet._weaponType) > 0;
        var canFire = hellmet._ammo >= AiStates.GetWeaponAmmoCost(hellmet._weaponType);
        var threatened = ai._playerInAggroRange || ai._combatTimer > 0f || ai._alarmTimer > 0f ||
                         world.IsBot(playerBase._id) && SquadSpotsEnemy(world, playerBase, in hellmet);
        var attacking = threatened && canFire;
        // Leaving combat drops the combat path, as DoAttack does when it ends combat itself.
        if (ai._combatState == CombatState.Attacking && !attacking)
            ai._hasPath = false;
        ai._combatState = attacking ? CombatState.Attacking : CombatState.None;

        if (ai._combatState == CombatState.Attacking || ai._buildStep != BuildStep.None)
            return;

        if (usesAmmo && hellmet._ammo < AiStates.AmmoSeekThreshold || hellmet._health < AiStates.HealthSeekThreshold)
        {
            if (TryApproachFreeBox(world, ref hellmet))
                return;
        }

        if (world.IsBot(playerBase._id) && TryGetFinishedBuild(world, playerBase, out var buildId))
        {
            // A build given up on is not approached again at once: a loose box, most likely the
            // one that stood in the way, is smashed first, which clears _ignoreBoxId.
            if (buildId != ai._ignoreBoxId)
            {
                Approach(ref hellmet, buildId);
                return;
            }

            if (TryApproachFreeBox(world, ref hellmet))
                return;
        }

        if (playerBase.GetPlacementSlot() != null &&
            world.GetClosestUnusedBox(hellmet, out _, ai._ignoreBoxId) != StatusCode.BoxNotFound)
        {
            ai._targetBoxId = 0;
            ai._buildStep = BuildStep.FetchBox;
            return;
        }

        if (world.GetClosestFreeVehicle(hellmet, AiStates.VehicleSeekRadius, out var vehicle, ai._ignoreVehicleId) !=
            StatusCode.VehicleNotFound)
        {
            ai._targetVehicleId = vehicle._id;
            ai._hasPath = false;
            ai._stateTimer = AiStates.StuckTimeout;
            ai._buildStep = BuildStep.EnterVehicle;
            return;
        }

        if (usesAmmo && hellmet._ammo < AiStates.AmmoSeekTarget)
            TryApproachFreeBox(world, ref hellmet);
    }

    private static bool TryApproachFreeBox(World world, ref HellmetState hellmet)
    {
        if (world.GetClosestUnusedBox(hellmet, out var box, hellmet._hellmetAi._ignoreBoxId) == StatusCode.BoxNotFound)
            return false;

        Approach(ref hellmet, box._id);
        return true;
    }

    /// <summary>
    /// Walks to the box to smash it; StuckTimeout without progress gives it up.
    /// </summary>
    private static void Approach(ref HellmetState hellmet, byte boxId)
    {
        ref var ai = ref hellmet._hellmetAi;
        ai._targetBoxId = boxId;
        ai._hasPath = false;
        ai._stateTimer = AiStates.StuckTimeout;
        ai._buildStep = BuildStep.ApproachBox;
    }

    /// <summary>
    /// The combined box of a base whose order is complete: every slot the order uses is taken.
    /// </summary>
    private static bool TryGetFinishedBuild(World world, BaseState playerBase, out byte boxId)
    {
        boxId = 0;
        if (playerBase._boxOrderType == BoxBuildType.Free || playerBase._constructionSurfaceDestroyed ||
            playerBase.GetPlacementSlot() != null)
            return false;

        foreach (var id in playerBase._slots)
        {
            if (id != 0 && world.GetBoxById(id, out var box) != StatusCode.BoxNotFound &&
                box._boxBuildType == playerBase._boxOrderType)
            {
                boxId = id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when some squad member sees an enemy hellmet within SquadAggroRadius, or, for a hellmet
    /// that can damage structures, stands within StructureAggroRadius of an enemy house or tower.
    /// </summary>
    private static bool SquadSpotsEnemy(World world, BaseState playerBase, in HellmetState hellmet)
    {
        var breaksStructures = AiStates.CanDamageStructures(in hellmet);
        for (var m = 0; m < playerBase._hellmetCount; m++)
        {
            if (world.GetHellmetById(playerBase._hellmetIds[m], out var member) == -1)
                continue;
            var memberPosition = new Vector2(member._position.X, member._position.Z);

            for (var i = 0; i < world._hellmetCount; i++)
            {
                var enemy = world._hellmets[i];
                var enemyPosition = new Vector2(enemy._position.X, enemy._position.Z);
                if (!world.AreAllied(enemy._baseId, playerBase._id) &&
                    Vector2.DistanceSquared(memberPosition, enemyPosition) < AiStates.SquadAggroRadius * AiStates.SquadAggroRadius &&
                    AiStates.HasLineOfSight(world, member._position, enemyPosition))
                    return true;
            }

            if (!breaksStructures)
                continue;

            for (var i = 0; i < world._towerCount; i++)
            {
                var tower = world._towers[i];
                if (!world.AreAllied(tower._ownerId, playerBase._id) &&
                    IsWithinStructureAggro(memberPosition, new Vector2(tower._position.X, tower._position.Z)))
                    return true;
            }

            for (var i = 0; i < world._baseCount; i++)
            {
                var other = world._bases[i];
                if (!world.AreAllied(other._id, playerBase._id) && other.HasStandingHouse &&
                    IsWithinStructureAggro(memberPosition, new Vector2(other._baseHousePosition._x, other._baseHousePosition._y)))
                    return true;
            }
        }

        return false;
    }

    private static bool IsWithinStructureAggro(Vector2 position, Vector2 structure)
    {
        return Vector2.DistanceSquared(position, structure) < AiStates.StructureAggroRadius * AiStates.StructureAggroRadius;
    }

    private static int CellOf(World world, float x, float z)
    {
        var cellX = Math.Clamp((int)MathF.Floor(x), 0, world._width - 2);
        var cellY = Math.Clamp((int)MathF.Floor(z), 0, world._height - 2);
        return world.CoordToIndex(cellX, cellY);
    }

    private static int[] FindPath(World world, int start, int goal)
    {
        var nodes = world._pathNodes;
        if (nodes[goal]._blocked)
            return null;
        if (start == goal)
            return [goal];

        var neighbours = world._pathGraph._neighbours;
        var cost = new float[nodes.Length];
        var cameFrom = new int[nodes.Length];
        Array.Fill(cost, float.PositiveInfinity);
        cost[start] = 0f;
        var open = new PriorityQueue<int, (float, int)>();
        open.Enqueue(start, (Heuristic(nodes[start], nodes[goal]), start));

        while (open.TryDequeue(out var current, out var priority))
        {
            if (current == goal)
                return Trace(cameFrom, start, goal);
            // A node queued again at a lower cost leaves its older entries behind.
            if (priority.Item1 > cost[current] + Heuristic(nodes[current], nodes[goal]))
                continue;

            foreach (var next in neighbours[current])
            {
                var step = nodes[next]._x != nodes[current]._x && nodes[next]._y != nodes[current]._y ? DiagonalCost : 1f;
                var nextCost = cost[current] + step;
                if (nextCost >= cost[next])
                    continue;

                cost[next] = nextCost;
                cameFrom[next] = current;
                open.Enqueue(next, (nextCost + Heuristic(nodes[next], nodes[goal]), next));
            }
        }

        return null;
    }

    /// <summary>
    /// Octile distance: the exact cost of the shortest way on an open grid, so A* stays optimal.
    /// </summary>
    private static float Heuristic(PathNode from, PathNode to)
    {
        var dx = Math.Abs(from._x - to._x);
        var dy = Math.Abs(from._y - to._y);
        return Math.Max(dx, dy) + (DiagonalCost - 1f) * Math.Min(dx, dy);
    }

    private static int[] Trace(int[] cameFrom, int start, int goal)
    {
        var path = new List<int>();
        for (var node = goal; node != start; node = cameFrom[node])
            path.Add(node);
        path.Reverse();
        return path.ToArray();
    }
}
