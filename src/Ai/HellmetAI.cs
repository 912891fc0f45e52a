using System.Numerics;

namespace Hellmets.Core.ECS.Ai;

/// <summary>
/// Per-hellmet AI memory, held by value in HellmetState: nothing allocates it, so every field
/// starts at its zero value.
/// </summary>
public struct HellmetAI
{
    // Sensors, written by Simulation.BuildSensors.
    public byte _boxInRangeToPickupId;
    public float _distanceToPlayer;
    public bool _playerInAggroRange;

    // Task state.
    public BuildStep _buildStep;
    public CombatState _combatState;
    public BaseMoveStep _baseStep;
    public byte _targetBoxId;
    public byte _ignoreBoxId;
    public byte _targetVehicleId;
    public byte _ignoreVehicleId;
    public Vector2 _placementSpot;
    public int _placementSlot;
    public Vector2 _look;

    // Timers in seconds, counted down by AiSystem.
    public float _stateTimer;
    public float _buildStepTimer;
    public float _combatTimer;
    public float _alarmTimer;
    public float _moveTimer;
    public float _jumpTimer;

    // Path following.
    public int[] _path;
    public int _pathIndex;
    public bool _hasPath;
    public Vector2 _targetNode;
    public Vector2 _progressAnchor;
}
