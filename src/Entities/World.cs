using System.Collections.Generic;
using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;
using System;
using System.Linq;
using System.Numerics;
using Hellmets.Core.Networking.Types.Types;

namespace Hellmets.Core.ECS.Entities;

/// <summary>
/// Authoritative match state. Every entity kind lives in a fixed-capacity array with a live count;
/// slots from the count to the end hold default values, and removal swaps the last live entry into
/// the hole, so array order is not spawn order. Entity ids are bytes drawn from one shared pool of
/// 255, so id 0 always means "none".
/// </summary>
public class World
{
	public int _width;
	public int _height;
	public int _maxHellmetsPerPlayer;
	public byte _startHellmets;
	public Vector2[] _boxSpawner;

	public BaseState[] _bases;
	public int _baseCount;

	public HellmetState[] _hellmets;
	public int _hellmetCount;

	public BoxState[] _boxes;
	public int _boxCount;

	public ItemState[] _items;
	public int _itemCount;

	public VehicleState[] _vehicles;
	public int _vehicleCount;

	public ProjectileState[] _projectiles;
	public int _projectileCount;

	public TowerState[] _towers;
	public int _towerCount;

	public byte[,] _heightMap;
	/// <summary>
	/// The display version of <see cref="_heightMap"/>: smoothed heights only, so the terrain is drawn
	/// smooth while the sim/collision keep using the blocky <see cref="_heightMap"/>. Not serialized
	/// (defaults to <see cref="_heightMap"/>).
	/// </summary>
	public byte[,] _visualHeightMap;
	/// <summary>
	/// Stack of unused entity ids shared by every entity kind; ids 1..255 are live in slots [0,
	/// _freeIdCount).
	/// </summary>
	public byte[] _freeIds;
	public byte _freeIdCount;

	public List<SwitchHellmetEvent> _switchHellmetEvents;
	public List<MoveEvent> _moveEvents;
	public List<BoxPickupDropEvent> _boxPickupDropEvents;
	public List<BoxDestroyEvent> _boxDestroyEvents;
	public List<AttackEvent> _attackEvents;
	public List<ActionEvent> _actionEvents;
	public List<SwitchTaskEvent> _switchTaskEvents;
	public List<SpawnEvent> _spawnEvents;
	public List<DespawnEvent> _despawnEvents;

	public PathGraph _pathGraph;
	public PathNode[] _pathNodes;

	/// <summary>
	/// Offsets of the four starting-hellmet spots around a base, 1.5 units out on both axes. Only
	/// four exist, so more than four start hellmets would index past the end.
	/// </summary>
	private static readonly List<Vector3> s_positions =
	[
		(Vector3Extensions.Back + Vector3Extensions.Left) * 1.5f,
		(Vector3Extensions.Back + Vector3Extensions.Right) * 1.5f,
		(Vector3Extensions.Forward + Vector3Extensions.Left) * 1.5f,
		(Vector3Extensions.Forward + Vector3Extensions.Right) * 1.5f
	];

	public int _tick;

	public int _maxTicks;
	public WeaponSetId _weaponSetId;
	/// <summary>
	/// Resolved weapon-balance values for this match (derived from <c>_weaponSetId</c>).
	/// Not serialized separately; both ends rebuild it from the id via <see cref="WeaponSets.GetOrStandard"/>.
	/// </summary>
	public WeaponSet _weaponSet;

	/// <summary>
	/// Team id per player base (1-based; index = baseId). Most values are
	/// <c>unique = baseId</c> (ungrouped). Not serialized; rebuilt from
	/// WorldParams.
	/// </summary>
	public byte[] _teamOfBase;

	public bool _friendlyFire;

	/// <summary>
	/// True per base id (1-based) for slots controlled by the server-side Commander bot.
	/// Not serialized; rebuilt from WorldParams.
	/// </summary>
	public bool[] _isBotBase;

	public List<HitScanEvent> _hitScanEvents;
	public List<MeleeEvent> _meleeEvents;
	public List<LostEvent> _lostEvents;

	/// <summary>
	/// Builds the initial match. Base ids are 1-based (base id = array index + 1), and every
	/// per-base lookup table below is sized _baseCount + 1 so it can be indexed by id directly,
	/// with slot 0 unused.
	/// </summary>
	public World(WorldParams worldParams)
	{
		_baseCount = worldParams._playerBasePositions.Length;
		_maxHellmetsPerPlayer = worldParams._maxHellmetsPerPlayer;
		_width = worldParams._width;
		_height = worldParams._height;
		_startHellmets = worldParams._startHellmets;
		_boxSpawner = worldParams._boxSpawner;
		_maxTicks = worldParams._maxTicks;
		_heightMap = worldParams._heightMap;
		_visualHeightMap = worldParams._visualHeightMap ?? worldParams._heightMap;
		_weaponSetId = worldParams._weaponSet;
		_weaponSet = WeaponSets.GetOrStandard(worldParams._weaponSet);
		_friendlyFire = worldParams._friendlyFire;

		// Bases without an explicit team form their own team (team id = base id).
		_teamOfBase = new byte[_baseCount + 1];
		var baseTeams = worldParams._baseTeams;
		for (var i = 0; i < _baseCount; i++)
		{
			var hasTeam = baseTeams != null && i < baseTeams.Length && baseTeams[i] != 0;
			_teamOfBase[i + 1] = hasTeam ? baseTeams[i] : (byte)(i + 1);
		}

		_isBotBase = new bool[_baseCount + 1];
		var botBases = worldParams._botBases;
		if (botBases != null)
		{
			for (var i = 0; i < _baseCount && i < botBases.Length; i++)
			{
				_isBotBase[i + 1] = botBases[i];
			}
		}

		_bases = new BaseState[worldParams._playerBasePositions.Length];
		_hellmets = new HellmetState[worldParams._playerBasePositions.Length * worldParams._maxHellmetsPerPlayer];
		_boxes = new BoxState[worldParams._maxBoxes];
		_items = new ItemState[worldParams._maxItems];
		_vehicles = new VehicleState[worldParams._maxVehicles];
		_projectiles = new ProjectileState[worldParams._maxProjectiles];

		// Missing tower data means no towers. Towers that have no listed owner get owner 0.
		var towerPositions = worldParams._towerPositions ?? Array.Empty<ShortVector2>();
		var towerOwners = worldParams._towerOwners ?? Array.Empty<byte>();
		_towers = new TowerState[towerPositions.Length];
		for (var i = 0; i < _towers.Length; i++)
		{
			var towerPosition = towerPositions[i];
			var position = new Vector3(towerPosition._x, 0f, towerPosition._y);
			position.Y = GetMapHeight(position.X, position.Z);
			var ownerId = i < towerOwners.Length ? towerOwners[i] : (byte)0;
			// Tower ids are 1..n and are not drawn from the free-id pool, so they can equal the id
			// of another entity kind.
			_towers[i] = TowerState.GetInitTowerState((byte)(i + 1), position, ownerId);
		}

		_towerCount = _towers.Length;

		// Fill the pool with 1..255. GetFreeId pops from the end, so the first ids handed out are
		// 255, 254, and so on.
		_freeIds = new byte[255];
		_freeIdCount = 255;
		for (var i = 0; i < _freeIds.Length; i++)
		{
			_freeIds[i] = (byte)(i + 1);
		}

		_switchHellmetEvents = new List<SwitchHellmetEvent>();
		_moveEvents = new List<MoveEvent>();
		_boxPickupDropEvents = new List<BoxPickupDropEvent>();
		_boxDestroyEvents = new List<BoxDestroyEvent>();
		_attackEvents = new List<AttackEvent>();
		_switchTaskEvents = new List<SwitchTaskEvent>();
		_actionEvents = new List<ActionEvent>();
		_spawnEvents = new List<SpawnEvent>();
		_despawnEvents = new List<DespawnEvent>();
		_hitScanEvents = new List<HitScanEvent>();
		_meleeEvents = new List<MeleeEvent>();
		_lostEvents = new List<LostEvent>();

		for (var i = 0; i < worldParams._playerBasePositions.Length; i++)
		{
			var playerBase = new BaseState
			{
				_id = (byte)(i + 1),
				_hellmetIds = new byte[worldParams._maxHellmetsPerPlayer],
				_constructionSurface = worldParams._playerBasePositions[i],
				_slots = new byte[8],
				_activeHellmetIndex = -1,
				_baseHealth = 500
			};

			if (worldParams._playerBaseHousePositions.Length > i)
			{
				playerBase._baseHousePosition = worldParams._playerBaseHousePositions[i];
			}

			_bases[i] = playerBase;

			// Starting hellmets stand around the construction surface.
			for (var j = 0; j < worldParams._startHellmets; j++)
			{
				var id = GetFreeId();
				var basePosition = new Vector3(worldParams._playerBasePositions[i]._x, 0f, worldParams._playerBasePositions[i]._y);
				var spawnPosition = basePosition + s_positions[j];
				basePosition.Y = GetMapHeight(spawnPosition.X, spawnPosition.Z);
				SpawnHellmet(id, i, basePosition + s_positions[j], false);
			}
		}

		// Starts at -1, so the tick is 0 once the first step has advanced it.
		_tick = -1;
	}

	/// <summary>
	/// Builds the path data from the current terrain and bases. Clones share the result rather than
	/// rebuilding it.
	/// </summary>
	public void BakeAiMap()
	{
		_pathNodes = PathNodeBuilder.Build(this);
		_pathGraph = PathGraph.Build(this);
	}

	/// <summary>
	/// Returns true when both bases are on the same team. A base is always allied to itself.
	/// </summary>
	public bool AreAllied(byte baseIdA, byte baseIdB)
	{
		// Base 0 stands for "no base" or the environment, and is never allied with anything, not
		// even itself.
		if (baseIdA == 0 || baseIdB == 0)
		{
			return false;
		}

		if (baseIdA == baseIdB)
		{
			return true;
		}

		// Unknown base ids beyond the table are treated as not allied.
		if (baseIdA >= _teamOfBase.Length || baseIdB >= _teamOfBase.Length)
		{
			return false;
		}

		return _teamOfBase[baseIdA] == _teamOfBase[baseIdB];
	}

	/// <summary>
	/// Whether an attack from <paramref name="attackerBaseId"/> may damage a player with
	/// <paramref name="victimBaseId"/>. Allied (same-team) players only take damage when
	/// friendly fire is enabled; the environment (base 0) always counts as an enemy.
	/// </summary>
	public bool CanDamage(byte attackerBaseId, byte victimBaseId)
	{
		// With friendly fire on, every attack does damage, even one aimed at your own base.
		if (_friendlyFire)
		{
			return true;
		}

		if (attackerBaseId == 0)
		{
			return true;
		}

		return !AreAllied(attackerBaseId, victimBaseId);
	}

	/// <summary>
	/// True for an AI-controlled player base.
	/// </summary>
	public bool IsBot(byte baseId)
	{
		return baseId >= 1 && baseId < _isBotBase.Length && _isBotBase[baseId];
	}

	/// <summary>
	/// Pops an id from the pool. The vacated slot is zeroed so the unused tail stays clean. There
	/// is no check for an empty pool: when _freeIdCount is 0, the byte wraps to 255 and an index
	/// out of range is thrown.
	/// </summary>
	public byte GetFreeId()
	{
		var id = _freeIds[--_freeIdCount];
		_freeIds[_freeIdCount] = 0;

		return id;
	}

	/// <summary>
	/// Finds the nearest free box on the ground, by squared distance. Returns -1 and a default box
	/// when none qualifies. Ties keep the earlier index because the comparison is strict.
	/// </summary>
	public int GetClosestUnusedBox(HellmetState hellmet, out BoxState closestBox, params byte[] exclude)
	{
		var hellmetPosition = hellmet._position;

		var closestDistance = float.MaxValue;
		var closestIndex = -1;

		closestBox = default;

		for (var i = 0; i < _boxCount; i++)
		{
			var box = _boxes[i];

			if (exclude.Contains(box._id))
			{
				continue;
			}

			// A box counts as "used" while it is held by a player, ordered by a base, in the air
			// or being towed by a vehicle.
			if (box._hellmetId != 0 || box._baseId != 0 || !box._isGrounded || IsBoxTowed(box._id))
			{
				continue;
			}

			var distance = Vector3.DistanceSquared(box._position, hellmetPosition);

			if (distance >= closestDistance)
			{
				continue;
			}

			closestDistance = distance;
			closestBox = box;
			closestIndex = i;
		}

		return closestIndex;
	}

	/// <summary>
	/// After reconciling against a server snapshot, adopts the server's projectile id for any
	/// locally predicted projectile (still without an id) that the server confirmed.
	/// </summary>
	public void ConfirmPredictedSpawns(ReconcileData serverWorld)
	{
		// A projectile is only matched when it has a prediction id but no server id yet.
		// Projectiles that already have a server id are left alone.
		for (var i = 0; i < _projectileCount; i++)
		{
			ref var projectile = ref _projectiles[i];

			if (projectile._predictionId._predictionId == 0 || projectile._id != 0)
			{
				continue;
			}

			for (var j = 0; j < serverWorld._projectileCount; j++)
			{
				if (serverWorld._projectileModels[j]._predictionId != projectile._predictionId)
				{
					continue;
				}

				projectile._id = serverWorld._projectileModels[j]._id;
				break;
			}
		}
	}

	/// <summary>
	/// Pushes an id back onto the pool. Nothing stops the same id from being returned twice.
	/// </summary>
	public void ReturnFreeId(byte id)
	{
		_freeIds[_freeIdCount++] = id;
	}

	/// <summary>
	/// playerId here is the base's array index (base id - 1), not its id. The id must already come
	/// from GetFreeId.
	/// </summary>
	public void SpawnHellmet(byte id, int playerId, Vector3 position, bool isSuperHellmet)
	{
		ref var playerBase = ref _bases[playerId];

		var hellmet = HellmetState.GetInitHellmetState(id);

		hellmet._position = position;
		hellmet._baseId = playerBase._id;
		if (isSuperHellmet)
		{
			hellmet._maxHealth = 150;
			hellmet._health = 150;
			hellmet._ammo = 150;
			hellmet._isSuper = true;
		}

		_hellmets[_hellmetCount++] = hellmet;

		playerBase._hellmetIds[playerBase._hellmetCount++] = hellmet._id;

		// The first hellmet a base gains becomes its active one.
		if (playerBase._activeHellmetIndex == -1)
		{
			playerBase._activeHellmetIndex = 0;
		}
	}

	/// <summary>
	/// New vehicles stay unclaimable for 96 ticks; GetClosestFreeVehicle skips them until
	/// _enterDelayTicks reaches 0.
	/// </summary>
	public void SpawnVehicle(byte id, Vector3 position, VehicleType vehicleType)
	{
		var vehicle = VehicleState.GetInitVehicleState(id);

		vehicle._position = position;
		vehicle._type = vehicleType;
		vehicle._health = 300;
		vehicle._enterDelayTicks = 96;

		_vehicles[_vehicleCount] = vehicle;
		_vehicleCount++;
	}

	/// <summary>
	/// Swap-removes the vehicle and frees its driver. The id is not returned to the pool here.
	/// </summary>
	public void DespawnVehicle(byte id)
	{
		var index = GetVehicleById(id, out var vehicle);

		_vehicleCount--;
		_vehicles[index] = _vehicles[_vehicleCount];
		_vehicles[_vehicleCount] = default;

		if (vehicle._hellmetId == 0)
		{
			return;
		}

		var hellmetIndex = GetHellmetById(vehicle._hellmetId, out var hellmet);
		hellmet._vehicleId = 0;
		_hellmets[hellmetIndex] = hellmet;
	}

	public void DespawnTower(byte id)
	{
		var index = GetTowerById(id, out var tower);

		_towerCount--;
		_towers[index] = _towers[_towerCount];
		_towers[_towerCount] = default;
	}

	/// <summary>
	/// Removes a hellmet in this order: drop its box, swap-remove it from the array, and finally
	/// remove it from its base's roster while keeping the roster packed.
	/// </summary>
	public void DespawnHellmet(byte id)
	{
		var index = GetHellmetById(id, out var hellmet);

		// The carried box is released before the hellmet record is overwritten, so the hellmet's
		// position and yaw are still usable.
		ReleaseCarriedBox(in hellmet);

		_hellmetCount--;
		_hellmets[index] = _hellmets[_hellmetCount];
		_hellmets[_hellmetCount] = default;

		// Find the base that owns this hellmet.
		byte baseId = 0;
		for (var i = 0; i < _bases.Length; i++)
		{
			for (var j = 0; j < _bases[i]._hellmetCount; j++)
			{
				if (_bases[i]._hellmetIds[j] == hellmet._id)
				{
					baseId = _bases[i]._id;
					break;
				}
			}

			if (baseId != 0)
			{
				break;
			}
		}

		if (baseId == 0)
		{
			return;
		}

		var playerIndex = GetBaseById(baseId, out var playerBase);

		// Shift the remaining ids left by one so the roster stays contiguous in [0,
		// _hellmetCount).
		for (var i = 0; i < playerBase._hellmetCount; i++)
		{
			if (playerBase._hellmetIds[i] != hellmet._id)
			{
				continue;
			}

			playerBase._hellmetIds[i] = 0;
			for (var j = i; j < playerBase._hellmetCount - 1; j++)
			{
				var next = playerBase._hellmetIds[j + 1];
				playerBase._hellmetIds[j + 1] = 0;
				playerBase._hellmetIds[j] = next;
			}

			playerBase._hellmetCount--;

			if (playerBase._hellmetCount == 0)
			{
				playerBase._activeHellmetIndex = -1;
				_bases[playerIndex] = playerBase;
				break;
			}

			// Keep the same hellmet active when an earlier entry was removed. Example: roster {a,
			// b, c} with c active (index 2); removing a makes index 1, which is still c. When the
			// active hellmet itself was the last entry, selection wraps to 0.
			if (i < playerBase._activeHellmetIndex)
			{
				playerBase._activeHellmetIndex--;
			}
			else if (playerBase._activeHellmetIndex >= playerBase._hellmetCount)
			{
				playerBase._activeHellmetIndex = 0;
			}

			_bases[playerIndex] = playerBase;
			break;
		}
	}

	/// <summary>
	/// Cycles the active control to the next living hellmet of a player's base.
	/// </summary>
	public void SwitchHellmet(byte baseId)
	{
		var index = GetBaseById(baseId, out var playerBase);
		if (playerBase._hellmetCount > 0)
		{
			// Wraps around to index 0 after the last hellmet.
			playerBase._activeHellmetIndex = (sbyte)((playerBase._activeHellmetIndex + 1) % playerBase._hellmetCount);
		}
		else
		{
			playerBase._activeHellmetIndex = -1;
		}

		_bases[index] = playerBase;
	}

	/// <summary>
	/// Silently dropped when the projectile array is full. Predicted spawns pass id 0 and receive
	/// the server id later in ConfirmPredictedSpawns.
	/// </summary>
	public void SpawnProjectile(byte id, Vector3 position, Vector3 linearVelocity, ProjectileType projectileType, PredictionId predictionId, byte ownerId, bool ownerIsSuper, bool fromTower = false)
	{
		if (_projectileCount == _projectiles.Length)
		{
			return;
		}

		var projectile = new ProjectileState
		{
			_id = id,
			_linearVelocity = linearVelocity,
			_position = position,
			_projectileType = projectileType,
			_predictionId = predictionId,
			_ownerId = ownerId,
			_ownerIsSuper = ownerIsSuper,
			_fromTower = fromTower
		};

		_projectiles[_projectileCount] = projectile;
		_projectileCount++;
	}

	public void DespawnProjectile(byte id)
	{
		// Unknown ids are ignored. The id is not returned to the pool here.
		var index = GetProjectileById(id, out _);

		if (index == -1)
		{
			return;
		}

		_projectileCount--;

		if (index != _projectileCount)
		{
			_projectiles[index] = _projectiles[_projectileCount];
		}

		_projectiles[_projectileCount] = default;
	}

	/// <summary>
	/// Silently dropped when the box array is full. A new box is not grounded and belongs to no
	/// base.
	/// </summary>
	public void SpawnBox(byte boxId, Vector3 position)
	{
		if(_boxCount == _boxes.Length)
		{
			return;
		}

		var box = new BoxState
		{
			_id = boxId,
			_position = position,
			_maxRebounceHeight = -1,
			_baseId = 0
		};

		_boxes[_boxCount++] = box;
	}

	public void DespawnBox(byte id)
	{
		var index = GetBoxById(id, out var box);

		if (index == -1)
		{
			return;
		}

		_boxCount--;

		if (index != _boxCount)
		{
			_boxes[index] = _boxes[_boxCount];
		}

		// A box ordered by a base is also removed from that base's bookkeeping, found by its
		// 1-based base id.
		if (box._baseId != 0)
		{
			_bases[box._baseId - 1].RemoveBox(box._id);
		}

		_boxes[_boxCount] = default;
	}

	/// <summary>
	/// Returns a carried box to the ground near the hellmet that is being despawned.
	/// </summary>
	private void ReleaseCarriedBox(in HellmetState hellmet)
	{
		if (hellmet._carryingBoxId == 0)
		{
			return;
		}

		var boxIndex = GetBoxById(hellmet._carryingBoxId, out var box);

		if (boxIndex == -1)
		{
			return;
		}

		// Lift the box to about head height and put it one unit in front of the hellmet along its
		// yaw.
		box._position = hellmet._position + Vector3Extensions.Up * 1.5f + Vector3Extensions.RotateY(Vector3.UnitZ, hellmet._yaw);
		// Small deterministic scatter so dropped boxes do not pile on top of each other.
		var scatterAngle = (Algorithms.Hash(hellmet._id * 2246822519u ^ (uint)(_tick * -1028477379)) % 360u) * 0.017453292f;
		var scatter = new Vector3(MathF.Sin(scatterAngle), 0f, MathF.Cos(scatterAngle));

		box._hellmetId = 0;
		box._boxBuildType = BoxBuildType.Free;
		box._maxRebounceHeight = -1;
		box._externalVelocity = Vector3.Zero;
		// Clearing the hold and the build state turns the box into a free box, tossed 4 units
		// sideways and 5 units up.
		box._linearVelocity = scatter * 4f + Vector3Extensions.Up * 5f;

		_boxes[boxIndex] = box;
	}

	public void SpawnItem(byte id, Vector3 position, ItemType itemType)
	{
		SpawnItem(id, position, itemType, Vector3.Zero);
	}

	public void SpawnItem(byte id, Vector3 position, ItemType itemType, Vector3 linearVelocity)
	{
		if(_itemCount == _items.Length)
		{
			return;
		}

		var item = new ItemState
		{
			_id = id,
			_position = position,
			_isGrounded = false,
			_itemType = itemType,
			_linearVelocity = linearVelocity
		};

		_items[_itemCount++] = item;
	}

	public void DespawnItem(byte id)
	{
		var index = GetItemById(id, out _);

		if (index == -1)
		{
			return;
		}

		_itemCount--;
		_items[index] = _items[_itemCount];
		_items[_itemCount] = default;
	}

	/// <summary>
	/// Linear search on the live range. Returns -1 and a default value when the id is not found.
	/// The out value is a copy, so changes must be written back through the returned index. The
	/// same applies to the other Get*ById methods.
	/// </summary>
	public int GetHellmetById(byte id, out HellmetState hellmet)
	{
		for (var i = 0; i < _hellmetCount; i++)
		{
			if (_hellmets[i]._id == id)
			{
				hellmet = _hellmets[i];
				return i;
			}
		}

		hellmet = default;
		return -1;
	}

	/// <summary>
	/// The search radius is compared in squared units; for example, maxDistance 3 only accepts
	/// vehicles with a squared distance below 9.
	/// </summary>
	public int GetClosestFreeVehicle(HellmetState hellmet, float maxDistance, out VehicleState closestVehicle, byte ignoreVehicleId = 0)
	{
		closestVehicle = default;
		var closestIndex = -1;
		var closestDistance = maxDistance * maxDistance;

		for (var i = 0; i < _vehicleCount; i++)
		{
			var vehicle = _vehicles[i];

			if (vehicle._hellmetId != 0)
			{
				continue;
			}

			// A vehicle the hellmet just left is ignored, so the same press doesn't re-claim it.
			if (ignoreVehicleId != 0 && vehicle._id == ignoreVehicleId)
			{
				continue;
			}

			if (vehicle._enterDelayTicks > 0)
			{
				continue;
			}

			var distance = Vector3.DistanceSquared(vehicle._position, hellmet._position);

			if (distance >= closestDistance)
			{
				continue;
			}

			closestDistance = distance;
			closestVehicle = vehicle;
			closestIndex = i;
		}

		return closestIndex;
	}

	/// <summary>
	/// True when the given box is currently being towed (1- or 2-front) by any vehicle.
	/// Towed boxes must not be picked up or assignable, since their position is driven
	/// directly by the vehicle and grabbing them would desync the two.
	/// </summary>
	public bool IsBoxTowed(byte boxId)
	{
		if (boxId == 0)
		{
			return false;
		}

		for (var i = 0; i < _vehicleCount; i++)
		{
			if (_vehicles[i]._towedBoxId0 == boxId || _vehicles[i]._towedBoxId1 == boxId)
			{
				return true;
			}
		}

		return false;
	}

	public int GetVehicleById(byte id, out VehicleState vehicle)
	{
		for (var i = 0; i < _vehicleCount; i++)
		{
			if (_vehicles[i]._id == id)
			{
				vehicle = _vehicles[i];
				return i;
			}
		}

		vehicle = default;
		return -1;
	}

	public int GetTowerById(byte id, out TowerState tower)
	{
		for (var i = 0; i < _towerCount; i++)
		{
			if (_towers[i]._id == id)
			{
				tower = _towers[i];
				return i;
			}
		}

		tower = default;
		return -1;
	}

	public int GetBoxById(byte id, out BoxState box)
	{
		for (var i = 0; i < _boxCount; i++)
		{
			if (_boxes[i]._id == id)
			{
				box = _boxes[i];
				return i;
			}
		}

		box = default;
		return -1;
	}

	public int GetItemById(byte id, out ItemState item)
	{
		for (var i = 0; i < _itemCount; i++)
		{
			if (_items[i]._id == id)
			{
				item = _items[i];
				return i;
			}
		}

		item = default;
		return -1;
	}

	public int GetProjectileById(byte id, out ProjectileState projectile)
	{
		for (var i = 0; i < _projectileCount; i++)
		{
			if (_projectiles[i]._id == id)
			{
				projectile = _projectiles[i];
				return i;
			}
		}

		projectile = default;
		return -1;
	}

	/// <summary>
	/// Applies a server snapshot to everything the local prediction does not own: the local
	/// player's base, the hellmet it currently controls and any vehicle that hellmet drives
	/// keep their predicted state.
	/// </summary>
	public void ApplyUnpredicted(ReconcileData data, byte localPlayerId)
	{
		// Only the hellmet count is adopted; box, item, projectile and tower counts stay as
		// predicted.
		_hellmetCount = data._hellmetCount;
		var localBaseIndex = localPlayerId - 1;
		// The fully-predicted hellmet is the local base's active one in the snapshot.
		var predictedHellmetId = data._baseModels[localBaseIndex]._activeHellmetIndex >= 0
			? (byte?)data._baseModels[localBaseIndex]._hellmetIds[data._baseModels[localBaseIndex]._activeHellmetIndex]
			: null;

		// Bases: mirror the server, but keep the local player's own base intact.
		for (var i = 0; i < _bases.Length; i++)
		{
			if (i < data._baseCount)
			{
				ref var playerBase = ref _bases[i];
				if (i != localBaseIndex)
				{
					playerBase.ApplyDeltaSnapshot(data._baseModels[i]);
				}
			}
			else
			{
				_bases[i] = BaseState.GetDefault();
			}
		}

		// Hellmets: all mirror the server except the one this client currently controls.
		for (var i = 0; i < _hellmets.Length; i++)
		{
			if (i < data._hellmetCount)
			{
				ref var hellmet = ref _hellmets[i];
				if (predictedHellmetId is null || hellmet._id != predictedHellmetId.Value)
				{
					hellmet.ApplyDeltaSnapshot(data._hellmetModels[i]);
				}
			}
			else
			{
				_hellmets[i] = HellmetState.GetDefault();
			}
		}

		// Vehicles: the one driven by the controlled hellmet keeps its predicted state.
		for (var i = 0; i < _vehicleCount && i < data._vehicleCount; i++)
		{
			ref var vehicle = ref _vehicles[i];
			var snapshot = data._vehicleModels[i];
			if (vehicle._id == snapshot._id && (predictedHellmetId is null || (vehicle._hellmetId != predictedHellmetId.Value && snapshot._hellmetId != predictedHellmetId.Value)))
			{
				vehicle.ApplyDeltaSnapshot(snapshot);
			}
		}
	}

	/// <summary>
	/// Overwrites the whole state with a server snapshot: counts and events are adopted, live slots
	/// receive deltas, and the slots past each count are reset to defaults.
	/// </summary>
	public void ApplyDeltaSnapshot(ReconcileData data)
	{
		_hellmetCount = data._hellmetCount;
		_baseCount = data._baseCount;
		_boxCount = data._boxCount;
		_itemCount = data._itemCount;
		_vehicleCount = data._vehicleCount;
		_projectileCount = data._projectileCount;
		_towerCount = data._towerCount;
		_hitScanEvents = data._hitScanEvents.ToList();
		_meleeEvents = data._meleeEvents.ToList();
		_lostEvents = data._lostEvents.ToList();

		for (var i = 0; i < _bases.Length; i++)
		{
			if (i < _baseCount)
			{
				_bases[i].ApplyDeltaSnapshot(data._baseModels[i]);
			}
			else
			{
				_bases[i] = BaseState.GetDefault();
			}
		}

		for (var i = 0; i < _hellmets.Length; i++)
		{
			if (i < _hellmetCount)
			{
				_hellmets[i].ApplyDeltaSnapshot(data._hellmetModels[i]);
			}
			else
			{
				_hellmets[i] = HellmetState.GetDefault();
			}
		}

		for (var i = 0; i < _boxes.Length; i++)
		{
			if (i < _boxCount)
			{
				_boxes[i].ApplyDeltaSnapshot(data._boxModels[i]);
				continue;
			}

			_boxes[i] = BoxState.GetDefault();
		}

		for (var i = 0; i < _items.Length; i++)
		{
			if (i < _itemCount)
			{
				_items[i].ApplyDeltaSnapshot(data._itemModels[i]);
				continue;
			}

			_items[i] = ItemState.GetDefault();
		}

		for (var i = 0; i < _vehicles.Length; i++)
		{
			if (i < _vehicleCount)
			{
				_vehicles[i].ApplyDeltaSnapshot(data._vehicleModels[i]);
				continue;
			}

			_vehicles[i] = VehicleState.GetDefault();
		}

		for (var i = 0; i < _projectiles.Length; i++)
		{
			if (i < _projectileCount)
			{
				_projectiles[i].ApplyDeltaSnapshot(data._projectileModels[i]);
				continue;
			}

			_projectiles[i] = ProjectileState.GetDefault();
		}

		for (var i = 0; i < _towers.Length; i++)
		{
			if (i < _towerCount)
			{
				_towers[i].ApplyDeltaSnapshot(data._towerModels[i]);
				continue;
			}

			_towers[i] = TowerState.GetDefault();
		}
	}

	/// <summary>
	/// Builds a new world from parameters equal to this one and then replaces its entity arrays.
	/// The arrays are fresh copies; height maps, path data and _boxSpawner are shared by reference.
	/// The event lists start empty.
	/// </summary>
	public World Clone(int tick)
	{
		var worldParam = new WorldParams
		{
			_height = _height,
			_width = _width,
			_maxHellmetsPerPlayer = _maxHellmetsPerPlayer,
			_maxItems = _items.Length,
			_maxBoxes = _boxes.Length,
			_maxProjectiles = _projectiles.Length,
			_maxVehicles = _vehicles.Length,
			_playerBasePositions = _bases.Select(n => n._constructionSurface).ToArray(),
			_playerBaseHousePositions = _bases.Select(n => n._baseHousePosition).ToArray(),
			_startHellmets = _startHellmets,
			_boxSpawner = _boxSpawner,
			_maxTicks = _maxTicks,
			_heightMap = _heightMap,
			_visualHeightMap = _visualHeightMap,
			_weaponSet = _weaponSetId,
			_towerPositions = _towers.Select(tower => new ShortVector2((short)tower._position.X, (short)tower._position.Z)).ToArray(),
			_towerOwners = _towers.Select(tower => tower._ownerId).ToArray(),
			_friendlyFire = _friendlyFire,
		};

		worldParam._baseTeams = new byte[_baseCount];
		worldParam._botBases = new bool[_baseCount];
		for (var i = 0; i < _baseCount; i++)
		{
			worldParam._baseTeams[i] = _teamOfBase[i + 1];
			worldParam._botBases[i] = _isBotBase[i + 1];
		}

		return new World(worldParam)
		{
			_bases = _bases.Select(n => n.Clone()).ToArray(),
			_hellmets = _hellmets.ToArray(),
			_boxes = _boxes.ToArray(),
			_vehicles = _vehicles.ToArray(),
			_projectiles = _projectiles.ToArray(),
			_items = _items.ToArray(),
			_towers = _towers.ToArray(),

			_freeIds = _freeIds.ToArray(),

			_baseCount = _baseCount,
			_hellmetCount = _hellmetCount,
			_boxCount = _boxCount,
			_itemCount = _itemCount,
			_vehicleCount = _vehicleCount,
			_projectileCount = _projectileCount,
			_towerCount = _towerCount,
			_freeIdCount = _freeIdCount,
			_maxHellmetsPerPlayer = _maxHellmetsPerPlayer,
			_height = _height,
			_width = _width,
			_startHellmets = _startHellmets,
			_pathGraph = _pathGraph,
			_pathNodes = _pathNodes,

			_tick = tick
		};
	}

	/// <summary>
	/// Reuses this world's arrays to mirror the source, so both worlds must have the same
	/// capacities. Base arrays are copied element by element to keep this world's own id and slot
	/// buffers. Lookup tables are shared by reference, and every pending event is dropped.
	/// </summary>
	public void CopyFrom(World source, int tick)
	{
		for (var i = 0; i < source._bases.Length; i++)
		{
			ref var sourceBase = ref source._bases[i];
			ref var destinationBase = ref _bases[i];

			destinationBase._id = sourceBase._id;
			destinationBase._activeHellmetIndex = sourceBase._activeHellmetIndex;
			destinationBase._hellmetCount = sourceBase._hellmetCount;
			destinationBase._constructionSurface = sourceBase._constructionSurface;
			destinationBase._boxOrderType = sourceBase._boxOrderType;
			destinationBase._predictionId = sourceBase._predictionId;
			destinationBase._isOut = sourceBase._isOut;
			destinationBase._kills = sourceBase._kills;
			destinationBase._deaths = sourceBase._deaths;
			destinationBase._baseHousePosition = sourceBase._baseHousePosition;
			destinationBase._baseHealth = sourceBase._baseHealth;
			destinationBase._constructionSurfaceDestroyed = sourceBase._constructionSurfaceDestroyed;
			destinationBase._nextBotOrderTick = sourceBase._nextBotOrderTick;

			Array.Copy(sourceBase._hellmetIds, destinationBase._hellmetIds, sourceBase._hellmetIds.Length);
			Array.Copy(sourceBase._slots, destinationBase._slots, sourceBase._slots.Length);
		}

		Array.Copy(source._hellmets, _hellmets, source._hellmets.Length);
		Array.Copy(source._boxes, _boxes, source._boxes.Length);
		Array.Copy(source._items, _items, source._items.Length);
		Array.Copy(source._vehicles, _vehicles, source._vehicles.Length);
		Array.Copy(source._projectiles, _projectiles, source._projectiles.Length);
		Array.Copy(source._towers, _towers, source._towers.Length);
		Array.Copy(source._freeIds, _freeIds, source._freeIds.Length);

		_baseCount = source._baseCount;
		_hellmetCount = source._hellmetCount;
		_boxCount = source._boxCount;
		_itemCount = source._itemCount;
		_vehicleCount = source._vehicleCount;
		_projectileCount = source._projectileCount;
		_towerCount = source._towerCount;
		_freeIdCount = source._freeIdCount;
		_heightMap = source._heightMap;
		_visualHeightMap = source._visualHeightMap;
		_pathGraph = source._pathGraph;
		_pathNodes = source._pathNodes;
		_weaponSetId = source._weaponSetId;
		_weaponSet = source._weaponSet;
		_teamOfBase = source._teamOfBase;
		_friendlyFire = source._friendlyFire;
		_isBotBase = source._isBotBase;

		_switchHellmetEvents.Clear();
		_moveEvents.Clear();
		_boxPickupDropEvents.Clear();
		_boxDestroyEvents.Clear();
		_attackEvents.Clear();
		_switchTaskEvents.Clear();
		_actionEvents.Clear();
		_spawnEvents.Clear();
		_despawnEvents.Clear();
		_hitScanEvents.Clear();
		_meleeEvents.Clear();
		_lostEvents.Clear();

		_tick = tick;
	}

	/// <summary>
	/// Terrain height under a point, blended from the four surrounding samples and scaled by 1/8.
	/// For example, a raw sample of 16 gives a height of 2.0. Inputs are clamped to the map, so
	/// positions outside it read the edge height.
	/// </summary>
	public float GetMapHeight(float x, float z)
	{
		var maxX = _heightMap.GetLength(0) - 1;
		var maxZ = _heightMap.GetLength(1) - 1;

		x = Math.Clamp(x, 0, maxX);
		z = Math.Clamp(z, 0, maxZ);

		// Floor indices and bilinear fractions taken directly from the float position.
		var x0 = Math.Clamp((int)MathF.Floor(x), 0, maxX - 1);
		var z0 = Math.Clamp((int)MathF.Floor(z), 0, maxZ - 1);
		var x1 = x0 + 1;
		var z1 = z0 + 1;

		var h00 = _heightMap[x0, z0];
		var h10 = _heightMap[x1, z0];
		var h01 = _heightMap[x0, z1];
		var h11 = _heightMap[x1, z1];

		var tx = x - x0;
		var tz = z - z0;

		// Bilinear blend across the 4 nearest height samples.
		var hx0 = (h00 * (1f - tx)) + (h10 * tx);
		var hx1 = (h01 * (1f - tx)) + (h11 * tx);
		return ((hx0 * (1f - tz)) + (hx1 * tz)) * 0.125f;
	}

	/// <summary>
	/// The position is cut to sbyte before comparing, so this only holds for coordinates in the
	/// -128..127 range. A point matches when the surface origin lies on its cell or the next one
	/// along each axis.
	/// </summary>
	public bool IsInsideBase(float x, float z, out ShortVector2 gridPos, out BaseState baseState)
	{
		// Bases with a destroyed construction surface no longer exist in the world: cells
		// revert to normal ground and the base is out of the game.
		for (var i = 0; i < _bases.Length; i++)
		{
			var playerBase = _bases[i];

			if (!playerBase._constructionSurfaceDestroyed
				&& playerBase._constructionSurface._x >= (sbyte)x && playerBase._constructionSurface._x <= (sbyte)x + 1
				&& playerBase._constructionSurface._y >= (sbyte)z && playerBase._constructionSurface._y <= (sbyte)z + 1)
			{
				baseState = playerBase;
				gridPos = new ShortVector2((sbyte)x, (sbyte)z);
				return true;
			}
		}

		gridPos = default;
		baseState = default;
		return false;
	}

	public bool IsInsideBase(Vector3 position, out ShortVector2 gridPos, out BaseState baseState) => IsInsideBase(position.X, position.Z, out gridPos, out baseState);

	/// <summary>
	/// True when the 2x2 cell spanning <paramref name="x"/>..<paramref name="x"/>+1 and
	/// <paramref name="z"/>..<paramref name="z"/>+1 lies on a standing base's construction
	/// surface.
	/// </summary>
	public bool IsCellOnConstructionSurface(int x, int z)
	{
		for (var i = 0; i < _bases.Length; i++)
		{
			var playerBase = _bases[i];

			if (!playerBase._constructionSurfaceDestroyed
				&& playerBase._constructionSurface._x >= x && playerBase._constructionSurface._x <= x + 1
				&& playerBase._constructionSurface._y >= z && playerBase._constructionSurface._y <= z + 1)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// World-space AABB of <paramref name="baseIndex"/>'s base house footprint. Returns false when
	/// the base has no standing house.
	/// </summary>
	public bool TryGetHouseBounds(int baseIndex, out Vector3 min, out Vector3 max)
	{
		min = Vector3.Zero;
		max = Vector3.Zero;

		// baseIndex is an array index (base id - 1), not a base id.
		if (baseIndex < 0 || baseIndex >= _baseCount)
		{
			return false;
		}

		ref var playerBase = ref _bases[baseIndex];

		if (!playerBase.HasStandingHouse)
		{
			return false;
		}

		var groundY = GetMapHeight(playerBase._baseHousePosition._x, playerBase._baseHousePosition._y);
		playerBase.GetHouseBounds(groundY, out min, out max);
		return true;
	}

	/// <summary>
	/// True when a sphere at <paramref name="position"/> with radius <paramref name="radius"/> overlaps
	/// any standing base house; <paramref name="hitBaseId"/> is set to the owning base when true.
	/// </summary>
	public bool IsInsideHouse(Vector3 position, float radius, out byte hitBaseId)
	{
		hitBaseId = 0;

		for (var i = 0; i < _baseCount; i++)
		{
			if (!TryGetHouseBounds(i, out var min, out var max))
			{
				continue;
			}

			// Box-vs-box test that grows the house by the radius on every side. Touching the
			// bounds exactly does not count.
			if (position.X + radius <= min.X
				|| position.X - radius >= max.X
				|| position.Y + radius <= min.Y
				|| position.Y - radius >= max.Y
				|| position.Z + radius <= min.Z
				|| position.Z - radius >= max.Z)
			{
				continue;
			}

			hitBaseId = _bases[i]._id;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the bounds of the standing base house whose footprint contains the given position
	/// (horizontally).
	/// </summary>
	public bool TryGetHouseBoundsAt(Vector3 position, out Vector3 min, out Vector3 max)
	{
		min = Vector3.Zero;
		max = Vector3.Zero;

		for (var i = 0; i < _baseCount; i++)
		{
			if (!TryGetHouseBounds(i, out var houseMin, out var houseMax))
			{
				continue;
			}

			// Only X and Z are checked; height is ignored.
			if (position.X < houseMin.X || position.X > houseMax.X || position.Z < houseMin.Z || position.Z > houseMax.Z)
			{
				continue;
			}

			min = houseMin;
			max = houseMax;
			return true;
		}

		return false;
	}

	/// <summary>
	/// True when the 2x2 cell slot at (<paramref name="x"/>, <paramref name="z"/>) overlaps any standing
	/// base house footprint — such cells must not receive box-build slots anymore.
	/// </summary>
	public bool IsCellCoveredByHouse(int x, int z)
	{
		for (var i = 0; i < _baseCount; i++)
		{
			if (!TryGetHouseBounds(i, out var min, out var max))
			{
				continue;
			}

			// The cell covers x..x+1 and z..z+1. Touching an edge does not count as overlap.
			if (x + 1 <= min.X || x >= max.X || z + 1 <= min.Z || z >= max.Z)
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Scales the damage a super hellmet deals by 1.3, rounded to the nearest integer.
	/// </summary>
	public int ScaleDamage(int damage, bool attackerIsSuper)
	{
		if (attackerIsSuper)
		{
			// Integer rounding half up: 10 → (1300 + 50) / 100 = 13, and 7 → 960 / 100 = 9 (9.1
			// rounded). Negative damage would round toward zero.
			damage = (damage * 130 + 50) / 100;
		}

		return damage;
	}

	/// <summary>
	/// Applies damage to a standing base house. When <see cref="BaseState._baseHealth"/> reaches
	/// zero the base's construction surface is destroyed. Returns true when this hit destroyed it.
	/// </summary>
	public bool DamageHouse(byte baseId, int damage)
	{
		if (damage <= 0)
		{
			return false;
		}

		for (var i = 0; i < _baseCount; i++)
		{
			ref var target = ref _bases[i];

			if (target._id != baseId || !target.HasStandingHouse)
			{
				continue;
			}

			// Damage equal to the remaining health also destroys the house. Health is a short, so
			// damage is assumed to fit in its range.
			if (target._baseHealth > damage)
			{
				target._baseHealth = (short)(target._baseHealth - damage);
				return false;
			}

			target._baseHealth = 0;
			DestroyConstructionSurface(i);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Gives up a base: its health drops to zero and its construction surface is destroyed.
	/// </summary>
	public void AbandonBase(byte baseId)
	{
		for (var i = 0; i < _baseCount; i++)
		{
			if (_bases[i]._id != baseId)
			{
				continue;
			}

			_bases[i]._baseHealth = 0;
			DestroyConstructionSurface(i);
			break;
		}
	}

	/// <summary>
	/// Destroys a base's construction surface: its slot boxes are despawned and its box
	/// order is cleared.
	/// </summary>
	private void DestroyConstructionSurface(int baseIndex)
	{
		ref var playerBase = ref _bases[baseIndex];

		if (playerBase._constructionSurfaceDestroyed)
		{
			return;
		}

		playerBase._constructionSurfaceDestroyed = true;

		for (var i = 0; i < playerBase._slots.Length; i++)
		{
			var boxId = playerBase._slots[i];

			if (boxId == 0)
			{
				continue;
			}

			playerBase._slots[i] = 0;
			_despawnEvents.Add(new BoxDespawnEvent(boxId));
		}

		playerBase._boxOrderType = BoxBuildType.Free;
	}

	/// <summary>
	/// Credits a player-versus-player kill: the victim's base logs a death and the attacker's
	/// base logs a kill. Environment hits (no attacker base id) only add a death. Allied-on-
	/// ally kills (friendly fire) credit no kill.
	/// </summary>
	public void RegisterKillPlayerId(byte playerId, byte victimHellmetId)
	{
		if (GetHellmetById(victimHellmetId, out var victim) == -1)
		{
			return;
		}

		var victimBaseId = victim._baseId;

		for (var i = 0; i < _bases.Length; i++)
		{
			if (_bases[i]._id != victimBaseId)
			{
				continue;
			}

			_bases[i]._deaths++;
			break;
		}

		if (playerId == 0 || AreAllied(playerId, victimBaseId))
		{
			return;
		}

		for (var i = 0; i < _bases.Length; i++)
		{
			if (_bases[i]._id != playerId)
			{
				continue;
			}

			_bases[i]._kills++;
			return;
		}
	}

	public void RegisterKill(byte attackerHellmetId, byte victimHellmetId)
	{
		if (GetHellmetById(victimHellmetId, out var victim) == -1)
		{
			return;
		}

		var victimBaseId = victim._baseId;

		for (var i = 0; i < _bases.Length; i++)
		{
			if (_bases[i]._id != victimBaseId)
			{
				continue;
			}

			_bases[i]._deaths++;
			break;
		}

		// Suicides and environment kills count only as a death.
		if (attackerHellmetId == 0 || attackerHellmetId == victimHellmetId)
		{
			return;
		}

		if (GetHellmetById(attackerHellmetId, out var attacker) == -1)
		{
			return;
		}

		if (AreAllied(attacker._baseId, victimBaseId))
		{
			return; // Allied-on-ally kills do not count for anyone.
		}

		for (var i = 0; i < _bases.Length; i++)
		{
			if (_bases[i]._id != attacker._baseId)
			{
				continue;
			}

			_bases[i]._kills++;
			return;
		}
	}

	/// <summary>
	/// Guards against a hellmet that is hit several times in one tick being credited and looted
	/// more than once.
	/// </summary>
	private bool IsHellmetQueuedForDespawn(byte hellmetId)
	{
		for (var i = 0; i < _despawnEvents.Count; i++)
		{
			if (_despawnEvents[i] is HellmetDespawnEvent despawnEvent && despawnEvent.EntityId == hellmetId)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Shared kill resolution used by every damage source (hitscan, melee, projectiles):
	/// credits the kill, drops the victim's loot at their position, and queues them for
	/// despawn.
	/// </summary>
	public void KillHellmet(byte attackerHellmetId, in HellmetState victim)
	{
		if (IsHellmetQueuedForDespawn(victim._id))
		{
			return;
		}

		RegisterKill(attackerHellmetId, victim._id);
		SpawnDeathDrops(victim);

		// A kill by an enemy hellmet raises the victim base's combat alarm.
		if (GetHellmetById(attackerHellmetId, out var attacker) != -1)
		{
			RaiseCombatAlarm(victim._baseId, attacker._baseId);
		}

		_despawnEvents.Add(new HellmetDespawnEvent(victim._id));
	}

	/// <summary>
	/// Variant for non-hellmet kill sources (tower projectiles): credits the kill against the
	/// attacker's base (0 = environment) and drops the victim's loot.
	/// </summary>
	public void KillHellmetByOwnerId(byte ownerId, in HellmetState victim, bool raiseAlarm = true)
	{
		if (IsHellmetQueuedForDespawn(victim._id))
		{
			return;
		}

		RegisterKillPlayerId(ownerId, victim._id);
		SpawnDeathDrops(victim);

		// Callers pass raiseAlarm=false for kills that should not set off the victim base's alarm.
		if (raiseAlarm)
		{
			RaiseCombatAlarm(victim._baseId, ownerId);
		}

		_despawnEvents.Add(new HellmetDespawnEvent(victim._id));
	}

	/// <summary>
	/// Raises a base's combat alarm on all of its hellmets when an enemy hits or destroys one
	/// of them. Refreshes the timer for ongoing fights; allies and the neutral map trigger nothing.
	/// </summary>
	public void RaiseCombatAlarm(byte victimBaseId, byte attackerBaseId)
	{
		// The alarm is set to 5 on every hellmet of the victim's base, so each new hit restarts
		// the countdown.
		if (victimBaseId == 0 || attackerBaseId == 0 || AreAllied(victimBaseId, attackerBaseId))
		{
			return;
		}

		for (var i = 0; i < _hellmetCount; i++)
		{
			if (_hellmets[i]._baseId == victimBaseId)
			{
				_hellmets[i]._hellmetAi._alarmTimer = 5f;
			}
		}
	}

	/// <summary>
	/// Scatters loot where a hellmet dies: the held weapon first, then a small burst of
	/// health/ammo. The burst count and exact drops vary per death but are fully deterministic,
	/// derived from the victim hellmet id and the current tick.
	/// </summary>
	public void SpawnDeathDrops(in HellmetState victim)
	{
		const float launchSpeed = 3.5f;
		const float launchUp = 6f;

		// Deterministic per-death seed: hellmet id mixed with the tick.
		var seed = Algorithms.Hash(victim._id * 2654435761u ^ (uint)(_tick * 83492791));

		// The squad member's weapon tumbles out near the death spot; a bare-handed victim
		// drops no weapon.
		if (victim._weaponType != WeaponType.BaseGlove)
		{
			var forward = Vector3Extensions.RotateY(Vector3.UnitZ, victim._yaw);
			_spawnEvents.Add(new ItemSpawnEvent(victim._position + Vector3Extensions.Up * 0.75f + forward * 0.5f,
				GetWeaponItemType(victim._weaponType), forward * 2f + Vector3Extensions.Up * 3f));
		}

		// A handful of ammo and health on top; the count comes from the seed.
		var itemCount = 4 + (int)(seed % 2); // [4, 5]
		var origin = victim._position + Vector3Extensions.Up * 0.75f;
		for (var i = 0; i < itemCount; i++)
		{
			var itemSeed = Algorithms.Hash(seed ^ (uint)(i + 1));

			// Evenly spread starting angle keeps the burst looking scattered, with a hash-
			// derived jitter so neighbouring drops do not travel back-to-back.
			var spreadStep = MathF.Tau / itemCount;
			var jitter = (((itemSeed >> 8) % 1000u) / 1000f - 0.5f) * spreadStep * 0.6f;
			var angle = i * spreadStep + jitter;

			var direction = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
			// Speed multiplier in [0.75, 1.25).
			var speed = 1f + ((((itemSeed >> 20) % 1000u) / 1000f) - 0.5f) * 0.5f;
			// The lowest bit of the hash picks the loot kind, so health and ammo come up about
			// equally often.
			var itemType = (itemSeed & 1u) == 0u ? ItemType.Health : ItemType.Ammo;

			_spawnEvents.Add(new ItemSpawnEvent(origin, itemType,
				direction * launchSpeed * speed + Vector3Extensions.Up * launchUp));
		}
	}

	/// <summary>
	/// The item a hellmet's carried weapon becomes when it is dropped on death.
	/// </summary>
	private static ItemType GetWeaponItemType(WeaponType weaponType) => weaponType switch
	{
		WeaponType.Pistol => ItemType.Pistol,
		WeaponType.Bazooka => ItemType.Bazooka,
		WeaponType.Granades => ItemType.Granades,
		WeaponType.Rifle => ItemType.Rifle,
		WeaponType.Mortar => ItemType.Mortar,
		WeaponType.Shotgun => ItemType.Shotgun,
		_ => ItemType.Ammo,
	};

	/// <summary>
	/// True once the match time limit has elapsed. Always false when no limit is set.
	/// </summary>
	public bool IsTimeUp() => _maxTicks > 0 && _tick >= _maxTicks;

	/// <summary>
	/// Ticks left before <see cref="IsTimeUp"/>; <c>int.MaxValue</c> when no limit is set.
	/// </summary>
	public int GetRemainingTicks() => _maxTicks > 0 ? Math.Max(0, _maxTicks - _tick) : int.MaxValue;

	/// <summary>
	/// The base with the most kills; false on a tie. Dead bases keep their final kill count,
	/// so this also considers eliminated players — used as the result when the timer runs out.
	/// </summary>
	public bool TryGetKillLeader(out byte leaderId)
	{
		leaderId = 0;
		var bestKills = -1;
		var tied = false;

		for (var i = 0; i < _bases.Length; i++)
		{
			var kills = _bases[i]._kills;

			if (kills > bestKills)
			{
				bestKills = kills;
				leaderId = _bases[i]._id;
				tied = false;
			}
			else if (kills == bestKills)
			{
				tied = true;
			}
		}

		if (tied)
		{
			leaderId = 0;
			return false;
		}

		return true;
	}

	/// <summary>
	/// Final scoreboard, flat-indexed by base (index 0 = base id 1).
	/// </summary>
	public PlayerScore[] BuildScores()
	{
		var scores = new PlayerScore[_bases.Length];

		for (var i = 0; i < _bases.Length; i++)
		{
			scores[i] = new PlayerScore { _baseId = _bases[i]._id, _kills = _bases[i]._kills, _deaths = _bases[i]._deaths };
		}

		return scores;
	}

	/// <summary>
	/// Resolves how the match ended: a last team standing, or the time limit (most kills
	/// wins, a tied leader makes the match a draw). False while neither condition holds.
	/// </summary>
	public bool TryGetMatchResult(out byte winnerId, out EndGameReason reason)
	{
		// No standing team at all is a draw.
		if (TryGetWinner(out winnerId))
		{
			reason = winnerId == 0 ? EndGameReason.Draw : EndGameReason.LastTeamStanding;
			return true;
		}

		if (IsTimeUp())
		{
			// On a tie the winner is 0, which callers read as a draw; the reason still says
			// TimeUp.
			TryGetKillLeader(out winnerId);
			reason = EndGameReason.TimeUp;
			return true;
		}

		reason = EndGameReason.LastTeamStanding;
		return false;
	}

	/// <summary>
	/// Returns true when exactly one team is still standing (its first base becomes the winner) or
	/// when no base is standing at all (winner 0). A match with a single base never ends this way.
	/// </summary>
	public bool TryGetWinner(out byte winnerId)
	{
		winnerId = 0;
		var aliveCount = 0;

		for (var i = 0; i < _bases.Length; i++)
		{
			if (_bases[i]._isOut)
			{
				continue;
			}

			// A standing base counts as a new entrant only if no earlier standing base is
			// allied with it.
			var allied = false;

			for (var j = 0; j < i; j++)
			{
				if (!_bases[j]._isOut && AreAllied(_bases[j]._id, _bases[i]._id))
				{
					allied = true;
					break;
				}
			}

			if (allied)
			{
				continue;
			}

			aliveCount++;

			winnerId = _bases[i]._id;
		}

		if (aliveCount == 0)
		{
			winnerId = 0;
			return true;
		}

		if (_bases.Length <= 1)
		{
			winnerId = 0;
			return false;
		}

		return aliveCount == 1;
	}


	/// <summary>
	/// Approximate surface normal from height differences one unit apart. The Z difference compares
	/// (x, z) with (x, z + 1).
	/// </summary>
	public Vector3 GetNormal(float x, float z)
	{
		var floorX = MathF.Floor(x);
		var floorZ = MathF.Floor(z);

		var h00 = GetMapHeight(floorX, floorZ);
		var h10 = GetMapHeight(floorX + 1, floorZ);
		var h01 = GetMapHeight(floorX, floorZ);
		var h11 = GetMapHeight(floorX, floorZ + 1);

		return Vector3.Normalize(new Vector3(h00 - h10, 2, h01 - h11));
	}

	public Vector3 GetNormal(Vector3 pos) => GetNormal(pos.X, pos.Z);
	public bool GetIsTooSteep(int cx, int cz) => GetIsTooSteep(cx, cz, 0.999999f);

	public bool GetIsTooSteep(int cx, int cz, float threshold)
	{
		// Cells on or past the map border count as too steep.
		if (cx < 0 || cz < 0 || cx + 1 >= _width || cz + 1 >= _height)
		{
			return true;
		}

		var h00 = GetMapHeight(cx, cz);
		var h10 = GetMapHeight(cx + 1, cz);
		var h01 = GetMapHeight(cx, cz + 1);
		var h11 = GetMapHeight(cx + 1, cz + 1);

		// A cell is too steep when any edge or diagonal rises by about one height unit (eight raw
		// samples) or more.
		return MathF.Abs(h00 - h10) >= threshold ||
		       MathF.Abs(h00 - h01) >= threshold ||
		       MathF.Abs(h10 - h11) >= threshold ||
		       MathF.Abs(h01 - h11) >= threshold ||
		       MathF.Abs(h00 - h11) >= threshold ||
		       MathF.Abs(h10 - h01) >= threshold;
	}

	public bool GetIsTooSteep(Vector3 position) => GetIsTooSteep((int)position.X, (int)position.Z);

	/// <summary>
	/// Downhill contribution of one edge between two corner heights; zero when the edge is
	/// not steep.
	/// </summary>
	private static Vector3 GetDownhill(float from, float to, float dx, float dz)
	{
		var delta = to - from;

		if (MathF.Abs(delta) < 0.999999f)
		{
			return Vector3.Zero;
		}

		// The edge vector is always flipped to point downhill, so its Y part is negative.
		return delta < 0 ? new Vector3(dx, delta, dz) : new Vector3(-dx, -delta, -dz);
	}

	/// <summary>
	/// Sum of the downhill vectors of every steep edge of the cell, normalized. Zero when the cell
	/// is flat enough.
	/// </summary>
	public Vector3 GetSlideDirection(int x0, int z0)
	{
		var h00 = GetMapHeight(x0, z0);
		var h10 = GetMapHeight(x0 + 1, z0);
		var h01 = GetMapHeight(x0, z0 + 1);
		var h11 = GetMapHeight(x0 + 1, z0 + 1);

		var combinedDir = Vector3.Zero;

		// Segments as GetDownhill expects it: (height at "from", height at "to", dx, dz).
		combinedDir += GetDownhill(h00, h10, 1, 0);
		combinedDir += GetDownhill(h01, h11, 1, 0);
		combinedDir += GetDownhill(h00, h01, 0, 1);
		combinedDir += GetDownhill(h10, h11, 0, 1);
		combinedDir += GetDownhill(h00, h11, 1, 1);
		combinedDir += GetDownhill(h10, h01, -1, 1);

		return combinedDir == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(combinedDir);
	}

	public Vector3 GetSlideDirection(Vector3 position) => GetSlideDirection((int)position.X, (int)position.Z);
	public int CoordToIndex(int x, int y) => CoordToIndex(x, y, _width);
	/// <summary>
	/// Rows are width - 1 long, one per grid cell between samples; for example, with width 65, (3,
	/// 2) maps to 3 + 2 * 64 = 131.
	/// </summary>
	public static int CoordToIndex(int x, int y, int width) => x + (y * (width - 1));

	/// <summary>
	/// Only grounded boxes that nobody holds count as occupying a cell. ignoreId -1 turns the
	/// ignore off.
	/// </summary>
	public bool HasBoxAt(int gridX, int gridY, out int boxSize, int ignoreId = -1)
	{
		for (var i = 0; i < _boxCount; i++)
		{
			var otherBox = _boxes[i];

			var otherBoxGrid = Algorithms.ConvertPositionToGrid(otherBox._position);

			if (otherBoxGrid._x != gridX || otherBoxGrid._y != gridY)
			{
				continue;
			}

			if (ignoreId != -1 && otherBox._id == ignoreId)
			{
				continue;
			}

			if (!otherBox._isGrounded || otherBox._hellmetId != 0)
			{
				continue;
			}

			boxSize = otherBox.GetHeight();
			return true;
		}

		boxSize = 0;
		return false;
	}

	public bool IsOnBox(Vector3 playerPosition, float radius, out int boxSize, out int boxId)
	{
		var radiusSquared = radius * radius;

		for (var i = 0; i < _boxCount; i++)
		{
			var box = _boxes[i];

			if (!box._isGrounded || box._hellmetId != 0)
			{
				continue;
			}

			// Half extents; each size flag selects 1 or 2 units along its axis.
			var sizeVec = new Vector3(box._sizeX ? 2 : 1, box._sizeY ? 2 : 1, box._sizeZ ? 2 : 1) / 2;
			var boxTop = box._position.Y + sizeVec.Y;

			// The player must be within 0.5 units of the box top in height.
			if (MathF.Abs(playerPosition.Y - boxTop) > 0.5f)
			{
				continue;
			}

			var minX = box._position.X - sizeVec.X;
			var maxX = box._position.X + sizeVec.X;
			var minZ = box._position.Z - sizeVec.Z;
			var maxZ = box._position.Z + sizeVec.Z;

			var closestX = MathF.Max(minX, MathF.Min(playerPosition.X, maxX));
			var closestZ = MathF.Max(minZ, MathF.Min(playerPosition.Z, maxZ));

			var dx = playerPosition.X - closestX;
			var dz = playerPosition.Z - closestZ;

			if ((dx * dx) + (dz * dz) > radiusSquared)
			{
				continue;
			}

			boxSize = box.GetHeight();
			boxId = box._id;

			return true;
		}

		boxSize = 0;
		boxId = 0;
		return false;
	}

	public bool BoxCanBePlaced(int x, int y)
	{
		if (x < 0 || y < 0 || x + 1 >= _width || y + 1 >= _height)
		{
			return false;
		}

		if (IsCellCoveredByHouse(x, y))
		{
			return false;
		}

		var heights = _heightMap;
		var h00 = heights[x, y];
		var h10 = heights[x + 1, y];
		var h01 = heights[x, y + 1];
		var h11 = heights[x + 1, y + 1];

		var minHeight = Math.Min(Math.Min(h00, h10), Math.Min(h01, h11));
		var maxHeight = Math.Max(Math.Max(h00, h10), Math.Max(h01, h11));

		// Raw height samples may differ by at most 4, which is half a height unit after the 1/8
		// scale.
		return maxHeight - minHeight <= 4;
	}

	/// <summary>
	/// No bounds check: id 0 or an id above the base count throws an index-out-of-range exception.
	/// Returns the array index.
	/// </summary>
	public byte GetBaseById(byte id, out BaseState playerBase)
	{
		playerBase = _bases[id - 1];
		return (byte)(id - 1);
	}

	// Pseudo-random unused spot near an anchor; falls back to the origin when none is free.
	public SByteVector2 GetRandomBoxSpace(SByteVector2 origin, int radius = 3)
	{
		// The seed is fixed by origin and tick, so predicting clients and the server pick the same
		// cell.
		var seed = Algorithms.ComputeBoxSeed(origin._x, origin._y, _tick);

		// Candidate rings grow by one until a free cell shows up.
		var result = origin;

		for (var r = radius; r <= radius + 4; r++)
		{
			var found = 0;

			// Walks every cell up to Manhattan distance r (a diamond), whose edge is where |j| +
			// |k| = i.
			for (var i = 0; i <= r; i++)
			{
				for (var j = -i; j <= i; j++)
				{
					var k = i - (int)MathF.Abs(j);
					var stop = k == 0 ? 1 : 2;

					for (var l = 0; l < stop; l++)
					{
						var sign = l == 0 ? k : -k;

						var x = (sbyte)(origin._x + j);
						var y = (sbyte)(origin._y + sign);

						if (x < 0 || y < 0 || x >= _width || y >= _height)
						{
							continue;
						}

						if (!BoxCanBePlaced(x, y) || IsCellOnConstructionSurface(x, y) ||
						    HasBoxAt(x, y, out _))
						{
							continue;
						}

						// Reservoir-sample one free cell.
						var candidate = new SByteVector2(x, y);
						found++;

						// With a fixed seed this keeps the last found index that divides the seed,
						// which is not a uniform draw; it is still deterministic, which is what
						// matters here.
						if ((seed % found) == 0)
						{
							result = candidate;
						}
					}
				}
			}

			if (found > 0)
			{
				return result;
			}
		}

		return result;
	}

	// Free spot near an anchor (skipping a given box); falls back to the origin.
	public SByteVector2 GetNearbyBoxSpace(SByteVector2 origin, byte ignoreBoxId)
	{
		var seed = Algorithms.ComputeBoxSeed(origin._x, origin._y, _tick);

		// Candidate rings grow by one until a free cell shows up.
		for (var r = 0; r <= 4; r++)
		{
			var found = 0;
			var result = origin;

			// Starts at Manhattan distance 2 so the chosen spot never touches the origin cell.
			for (var i = 2; i <= 4 + r; i++)
			{
				for (var j = -i; j <= i; j++)
				{
					var k = i - (int)MathF.Abs(j);
					var stop = k == 0 ? 1 : 2;

					for (var l = 0; l < stop; l++)
					{
						var sign = l == 0 ? k : -k;

						var x = (sbyte)(origin._x + j);
						var y = (sbyte)(origin._y + sign);

						if (x < 0 || y < 0 || x >= _width || y >= _height)
						{
							continue;
						}

						if (!BoxCanBePlaced(x, y) || IsCellOnConstructionSurface(x, y) ||
						    HasBoxAt(x, y, out _, ignoreBoxId))
						{
							continue;
						}

						// Reservoir-sample one free cell.
						var candidate = new SByteVector2(x, y);
						found++;

						// Rehashing per candidate gives every candidate its own chance of being
						// picked, unlike GetRandomBoxSpace.
						if ((Algorithms.Hash(seed ^ (uint)(found)) % found) == 0)
						{
							result = candidate;
						}
					}
				}
			}

			if (found > 0)
			{
				return result;
			}
		}

		return origin;
	}

	/// <summary>
	/// Packs only the live range of each array. Event lists are copied so later changes in this
	/// world do not show up in the snapshot.
	/// </summary>
	public ReconcileData CreateSnapshot()
	{
		var boxModels = new BoxModel[_boxCount];
		for (var i = 0; i < _boxCount; i++)
		{
			boxModels[i] = _boxes[i].CreateSnapshot();
		}

		var itemModels = new ItemModel[_itemCount];
		for (var i = 0; i < _itemCount; i++)
		{
			itemModels[i] = _items[i].CreateSnapshot();
		}

		var baseModels = new BaseModel[_baseCount];
		for (var i = 0; i < _baseCount; i++)
		{
			baseModels[i] = _bases[i].CreateSnapshot();
		}

		var hellmetModels = new HellmetModel[_hellmetCount];
		for (var i = 0; i < _hellmetCount; i++)
		{
			hellmetModels[i] = _hellmets[i].CreateSnapshot();
		}

		var vehicleModels = new VehicleModel[_vehicleCount];
		for (var i = 0; i < _vehicleCount; i++)
		{
			vehicleModels[i] = _vehicles[i].CreateSnapshot();
		}

		var projectileModels = new ProjectileModel[_projectileCount];
		for (var i = 0; i < _projectileCount; i++)
		{
			projectileModels[i] = _projectiles[i].CreateSnapshot();
		}

		var towerModels = new TowerModel[_towerCount];
		for (var i = 0; i < _towerCount; i++)
		{
			towerModels[i] = _towers[i].CreateSnapshot();
		}

		var hitScanEvents = new List<HitScanEvent>();
		for (var i = 0; i < _hitScanEvents.Count; i++)
		{
			hitScanEvents.Add(_hitScanEvents[i]);
		}

		var meleeEvents = new List<MeleeEvent>();
		for (var i = 0; i < _meleeEvents.Count; i++)
		{
			meleeEvents.Add(_meleeEvents[i]);
		}

		var lostEvents = new List<LostEvent>();
		for (var i = 0; i < _lostEvents.Count; i++)
		{
			lostEvents.Add(_lostEvents[i]);
		}

		return new ReconcileData
		{
			_baseCount = _baseCount, _hellmetCount = _hellmetCount, _boxCount = _boxCount,
			_itemCount = _itemCount, _vehicleCount = _vehicleCount, _projectileCount = _projectileCount,
			_towerCount = _towerCount, _baseModels = baseModels, _boxModels = boxModels,
			_hellmetModels = hellmetModels, _itemModels = itemModels, _vehicleModels = vehicleModels,
			_projectileModels = projectileModels, _towerModels = towerModels, _hitScanEvents = hitScanEvents,
			_meleeEvents = meleeEvents, _lostEvents = lostEvents
		};
	}

	public bool IsDifferent(ReconcileData snapshot) => IsDifferent(snapshot, out _);

	/// <summary>
	/// Compares predicted state with a server snapshot and reports the first kind of mismatch
	/// found. Entities are compared slot by slot, so order matters.
	/// </summary>
	public bool IsDifferent(ReconcileData snapshot, out DivergenceReason reason)
	{
		reason = DivergenceReason.None;

		if (_baseCount != snapshot._baseCount)
		{
			return Diverged(DivergenceReason.BaseCount, out reason);
		}

		if (_boxCount != snapshot._boxCount)
		{
			return Diverged(DivergenceReason.BoxCount, out reason);
		}

		if (_hellmetCount != snapshot._hellmetCount)
		{
			return Diverged(DivergenceReason.HellmetCount, out reason);
		}

		if (_itemCount != snapshot._itemCount)
		{
			return Diverged(DivergenceReason.ItemCount, out reason);
		}

		if (_vehicleCount != snapshot._vehicleCount)
		{
			return Diverged(DivergenceReason.VehicleCount, out reason);
		}

		if (_towerCount != snapshot._towerCount)
		{
			return Diverged(DivergenceReason.TowerCount, out reason);
		}

		// A client may hold extra predicted projectiles not yet in the snapshot; only having fewer
		// is a mismatch, and only the server's range is compared.
		if (_projectileCount < snapshot._projectileCount)
		{
			return Diverged(DivergenceReason.ProjectileCount, out reason);
		}

		if (_hitScanEvents.Count != snapshot._hitScanEvents.Count || _meleeEvents.Count != snapshot._meleeEvents.Count || _lostEvents.Count != snapshot._lostEvents.Count)
		{
			return Diverged(DivergenceReason.Events, out reason);
		}

		for (var i = 0; i < _baseCount; i++)
		{
			if (_bases[i].IsDifferent(snapshot._baseModels[i]))
			{
				return Diverged(DivergenceReason.BaseState, out reason);
			}
		}

		for (var i = 0; i < _boxCount; i++)
		{
			if (_boxes[i].IsDifferent(snapshot._boxModels[i]))
			{
				return Diverged(DivergenceReason.BoxState, out reason);
			}
		}

		for (var i = 0; i < _hellmetCount; i++)
		{
			if (_hellmets[i].IsDifferent(snapshot._hellmetModels[i]))
			{
				return Diverged(DivergenceReason.HellmetState, out reason);
			}
		}

		for (var i = 0; i < _itemCount; i++)
		{
			if (_items[i].IsDifferent(snapshot._itemModels[i]))
			{
				return Diverged(DivergenceReason.ItemState, out reason);
			}
		}

		for (var i = 0; i < _vehicleCount; i++)
		{
			if (_vehicles[i].IsDifferent(snapshot._vehicleModels[i]))
			{
				return Diverged(DivergenceReason.VehicleState, out reason);
			}
		}

		for (var i = 0; i < _towerCount; i++)
		{
			if (_towers[i].IsDifferent(snapshot._towerModels[i]))
			{
				return Diverged(DivergenceReason.TowerState, out reason);
			}
		}

		for (var i = 0; i < snapshot._projectileCount; i++)
		{
			if (_projectiles[i].IsDifferent(snapshot._projectileModels[i]))
			{
				return Diverged(DivergenceReason.ProjectileState, out reason);
			}
		}

		for (var i = 0; i < _hitScanEvents.Count; i++)
		{
			if (_hitScanEvents[i].IsDifferent(snapshot._hitScanEvents[i]))
			{
				return Diverged(DivergenceReason.Events, out reason);
			}
		}

		for (var i = 0; i < _meleeEvents.Count; i++)
		{
			if (_meleeEvents[i].IsDifferent(snapshot._meleeEvents[i]))
			{
				return Diverged(DivergenceReason.Events, out reason);
			}
		}

		for (var i = 0; i < _lostEvents.Count; i++)
		{
			if (_lostEvents[i].IsDifferent(snapshot._lostEvents[i]))
			{
				return Diverged(DivergenceReason.Events, out reason);
			}
		}

		return false;
	}

	private static bool Diverged(DivergenceReason value, out DivergenceReason reason)
	{
		reason = value;
		return true;
	}
}
