/*
 * Holds the hellmet fields that one snapshot carries, as a plain struct of public fields that are
 * filled one by one.
 */
using System.Numerics;
using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

/// <summary>
/// The part of a HellmetState that a snapshot carries.
/// </summary>
public struct HellmetModel
{
    public byte _id;
    public byte _baseId;
    public Vector3 _position;
    public float _yaw;
    public Vector3 _linearVelocity;
    public Vector3 _externalVelocity;
    public WeaponType _weaponType;
    public byte _maxHealth;
    public byte _health;
    public byte _ammo;
    /// <summary>
    /// This mirrors HellmetState's vehicle id, which hitscan treats as riding a vehicle whenever it
    /// is non-zero.
    /// </summary>
    public byte _vehicleId;
    public byte _carryingBoxId;
    public bool _isCrushed;
    public bool _isSuper;
}
