namespace Hellmets.Core.ECS.Types;

public enum ItemType : byte
{
	Health,
	Ammo,
	Pistol,
	Bazooka,
	Granades
}

public enum ProjectileType : byte
{
	Blaster = 1,
	Bazooka = 2,
	Grenade = 3,
	BulletBeam = 4,
	Slash = 5
}

public enum WeaponType : byte
{
	BaseGlove,
	Pistol,
	Bazooka,
	Granades,
}

public enum VehicleType : byte
{
	Tank = 1,
	LuasCart = 2,
	Cacaosat = 3,
}

/// <summary>
/// Reported by World.IsDifferent, in the order in which the checks run there.
/// </summary>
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
