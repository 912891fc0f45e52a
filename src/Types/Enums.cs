/*
 * Byte-backed enums name item, projectile, weapon and vehicle kinds, plus the first check on which
 * a world differs from a server snapshot in World.IsDifferent; several members are aliases sharing
 * another member's value.
 */
namespace Hellmets.Core.ECS.Types;

public enum ItemType : byte
{
	Health,
	SimpleHealth = Health,
	Ammo,
	Pistol,
	Bazooka,
	Granades,
	BigHeart,
	Rifle,
	Shotgun,
	Mortar
}

public enum ProjectileType : byte
{
	Blaster = 1,
	Bazooka = 2,
	Rocket = Bazooka,
	Grenade = 3,
	Granade = Grenade,
	BulletBeam = 4,
	Slash = 5,
	Mortar = 6
}

public enum WeaponType : byte
{
	/// <summary>Bare hands.</summary>
	None,
	/// <summary>
	/// BaseGlove and NoWeapon both equal None (0), so a bare-handed hellmet matches any of the
	/// three names.
	/// </summary>
	BaseGlove = None,
	NoWeapon = None,
	Pistol,
	Bazooka,
	Granades,
	Rifle,
	Mortar,
	Shotgun,
}

public enum VehicleType : byte
{
	Tank = 1,
	BoxTank = Tank,
	LuasCart = 2,
	Cacaosat = 3,
}

public enum DivergenceReason : byte
{
	None,
	BaseCount,
	HellmetCount,
	BoxCount,
	ItemCount,
	VehicleCount,
	TowerCount,
	ProjectileCount,
	Events,
	BaseState,
	BoxState,
	HellmetState,
	ItemState,
	VehicleState,
	TowerState,
	ProjectileState
}
