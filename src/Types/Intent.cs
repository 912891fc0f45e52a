/*
 * Holds one tick of one player's input as a plain mutable struct: movement, look and vehicle-top
 * axes, the button flags and a build order, all set by its constructor.
 */
using System.Numerics;

namespace Hellmets.Core.ECS.Types;

/// <summary>
/// One tick of a player's input, as Simulation.Decide reads it and the replicate message carries it.
/// </summary>
public struct Intent
{
    public int _tick;
    public Vector2 _move;
    public Vector2 _look;
    public Vector2 _vehicleTop;
    public bool _jump;
    public bool _carry;
    public bool _attack;
    public bool _switchHellmet;
    public bool _destroy;
    public bool _action;
    public bool _switchTask;
    public BoxBuildType _buildOrder;

    /// <summary>
    /// Takes every field, so no field is left out by accident; a default Intent instead has tick 0,
    /// zero axes, all flags off and build order Free.
    /// </summary>
    public Intent(int tick, Vector2 move, Vector2 look, Vector2 vehicleTop, bool jump, bool carry, bool attack,
        bool switchHellmet, bool destroy, bool action, bool switchTask, BoxBuildType buildOrder)
    {
        _tick = tick;
        _move = move;
        _look = look;
        _vehicleTop = vehicleTop;
        _jump = jump;
        _carry = carry;
        _attack = attack;
        _switchHellmet = switchHellmet;
        _destroy = destroy;
        _action = action;
        _switchTask = switchTask;
        _buildOrder = buildOrder;
    }
}
