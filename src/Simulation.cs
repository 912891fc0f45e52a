/*
 * Advances a game world one fixed step at a time. Decide turns one player's Intent into event
 * records appended to the world's event lists. System hands those lists to the gameplay systems in
 * a fixed order. BuildSensors refreshes per-entity flags: grounded, sliding, crushed, nearest box
 * or vehicle in reach, and bot aggro data. Simulate then integrates hellmets, loose boxes, items,
 * projectiles, vehicles and towed boxes. Entities are edited in place through refs into the
 * world's arrays, and the movement code reads the flags that the most recent BuildSensors call
 * wrote.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Ai;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.Systems;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;

namespace Hellmets.Core.ECS
{
    /// <summary>
    /// Holds no entity state of its own; every method reads and writes the World passed in, so one
    /// instance can step any number of worlds that share a tick rate.
    /// </summary>
    public class Simulation
    {
        private readonly Action<string> _logFunction;
        
        /// <summary>
        /// Fixed step rate; System and Simulate both derive dt = 1 / _ticksPerSecond, so at the
        /// default 64 each tick advances 0.015625 seconds.
        /// </summary>
        private readonly int _ticksPerSecond;

        /// <summary>
        /// When true, BuildSensors skips the whole bot/AI sensor block and only physical flags are
        /// refreshed.
        /// </summary>
        private readonly bool _isPredictive;

        /// <summary>
        /// Each system gets the same tick rate at construction and is driven once per System call
        /// in the order listed there.
        /// </summary>
        private readonly SwitchHellmetSystem        _switchHellmetSystem;
        private readonly MoveSystem                 _moveSystem;
        private readonly BoxSystem                  _boxSystem;
        private readonly SpawnSystem                _spawnSystem;
        private readonly BoxDestroySystem           _boxDestroySystem;
        private readonly PickupDropSystem           _pickupDropSystem;
        private readonly ItemSystem                 _itemSystem;
        private readonly AiSystem                   _aiSystem;
        private readonly AttackSystem               _attackSystem;
        private readonly TowerSystem                _towerSystem;
        private readonly ProjectileSystem           _projectileSystem;
        private readonly ActionSystem               _actionSystem;
        private readonly WinLoseSystem              _winLoseSystem;
        
        /// <summary>
        /// Radius shared by hellmet footprint checks, hellmet-vs-hellmet capsules, box and house
        /// tests and the box-lands-on-hellmet test.
        /// </summary>
        private const float HellmetCapsuleRadius = .5f;
        private const float HellmetCapsuleHeight = 1f;

        
        /// <summary>
        /// Chains to the main constructor with console logging, non-predictive mode and the default
        /// 64 ticks per second.
        /// </summary>
        public Simulation() : this(Console.WriteLine, false)
        {
            // Used as placeholder.
        }
        
        /// <summary>
        /// Only stores settings and builds the systems; the world itself is supplied on every call,
        /// so construction order has no dependency on world contents.
        /// </summary>
        public Simulation(Action<string> logFunction, bool predictive, int ticksPerSecond = 64)
        {
            _logFunction = logFunction;
            _ticksPerSecond = ticksPerSecond;
            _switchHellmetSystem    = new SwitchHellmetSystem(ticksPerSecond);
            _moveSystem             = new MoveSystem(ticksPerSecond);
            _boxSystem              = new BoxSystem(ticksPerSecond);
            _spawnSystem            = new SpawnSystem(ticksPerSecond);
            _boxDestroySystem       = new BoxDestroySystem(ticksPerSecond);
            _pickupDropSystem       = new PickupDropSystem(ticksPerSecond);
            _itemSystem             = new ItemSystem(ticksPerSecond);
            _aiSystem               = new AiSystem(ticksPerSecond);
            _attackSystem           = new AttackSystem(ticksPerSecond);
            _towerSystem            = new TowerSystem(ticksPerSecond);
            _projectileSystem       = new ProjectileSystem(ticksPerSecond);
            _actionSystem           = new ActionSystem(ticksPerSecond);
            _winLoseSystem          = new WinLoseSystem(ticksPerSecond);

            _isPredictive = predictive;
        }

        /// <summary>
        /// Recomputes per-tick sensor flags for hellmets, boxes and items from current positions,
        /// before any movement for the tick is integrated by Simulate.
        /// </summary>
        public void BuildSensors(World world)
        {
            // Preprocess.
            // Build sensor data.
            for (var i = 0; i < world._hellmetCount; i++)
            {
                // Taken by ref so the flag writes below land directly in the world's hellmet
                // array.
                ref var hellmet = ref world._hellmets[i];

                // A hellmet over a too-steep tile is flagged here; SimulateHellmets then slides it
                // instead of walking when it is also grounded.
                hellmet._isOverSlidingTile = world.GetIsTooSteep(hellmet._position);

                var mapHeight = world.GetMapHeight(hellmet._position.X, hellmet._position.Z);
                
                // The height of any box under the hellmet's footprint is added to terrain height,
                // so standing on a box counts as ground.
                world.IsOnBox(hellmet._position, HellmetCapsuleRadius, out var standingBoxHeight, out _);

                // Grounded means the footprint circle touches the combined terrain-plus-box
                // height; velocity is passed in as well.
                hellmet._isGrounded = Physics.CheckCylinderFootprint(hellmet._position, HellmetCapsuleRadius, mapHeight + standingBoxHeight, hellmet._linearVelocity);

                // Box id 0 means no box in reach; the same id convention holds for the vehicle
                // lookup below.
                hellmet._boxInRangeId = GetClosestBoxInRange(world, hellmet);
                
                hellmet._vehicleInRangeId = GetClosestVehicleInRange(world, hellmet);

                // The previous tick's crush state is kept so a hellmet already under a vehicle
                // stays crushed even after the vehicle stops, while a stopped vehicle never starts
                // a new crush.
                var wasCrushed = hellmet._isCrushed;
                hellmet._isCrushed = false;

                // Mounted hellmets are never crushed; the loop stops at the first vehicle whose
                // footprint contains the hellmet.
                if (hellmet._vehicleId == 0)
                {
                    for (int j = 0; j < world._vehicleCount; j++)
                    {
                        var vehicle = world._vehicles[j];
                        // Vehicles more than 2 units above or below the hellmet are ignored.
                        if (MathF.Abs(hellmet._position.Y - vehicle._position.Y) > 2f) continue;

                        // moving vehicles only crush; vehicles that just became immobile do NOT crush instantly
                        if (Physics.PointInVehicleFootprint(hellmet._position, vehicle._position, vehicle._rotationBottom, 0.8f, 1f, 0.4f)
                            && (MathF.Abs(vehicle._throttle) > 0.000001f || wasCrushed))
                        {
                            hellmet._isCrushed = true;
                            break;
                        }
                    }
                }

                // The AI block only runs on the authoritative world; predictive worlds skip it.
                if (!_isPredictive)
                {
                    world.GetBaseById(hellmet._baseId, out var @base);
                
                    // The base's active hellmet is the player-controlled one; all other hellmets
                    // of that base, and every hellmet of a bot base, get AI sensor data.
                    var playerIndex = @base._activeHellmetIndex;
                    var playerId = @base._hellmetIds[playerIndex];
                
                    if (playerId != hellmet._id || world.IsBot(hellmet._baseId))
                    {
                        // create data (aggro range, etc)
                        hellmet._hellmetAi._boxInRangeToPickupId = GetClosestBoxInRange(world, hellmet, true);
                        
                        // Flat XZ distance from this hellmet to its base's active hellmet; for
                        // example dx = 3 and dz = 4 give 5.
                        world.GetHellmetById(playerId, out var playerHellmet);
                        var dx = playerHellmet._position.X - hellmet._position.X;
                        var dz = playerHellmet._position.Z - hellmet._position.Z;
                        hellmet._hellmetAi._distanceToPlayer = MathF.Sqrt(dx * dx + dz * dz);

                        hellmet._hellmetAi._playerInAggroRange = false;
                        // Bots measure aggro from their own position; hellmets of a player base
                        // measure it from the player's position.
                        var selfPos = world.IsBot(@base._id) ? hellmet._position : playerHellmet._position;
                        // Stops at the first non-allied hellmet inside SquadAggroRadius; allied
                        // hellmets are skipped.
                        for (var j = 0; j < world._hellmetCount && !hellmet._hellmetAi._playerInAggroRange; j++)
                        {
                            var other = world._hellmets[j];
                            if (world.AreAllied(other._baseId, @base._id)) continue;

                            var a = new Vector2(selfPos.X, selfPos.Z);
                            var b = new Vector2(other._position.X, other._position.Z);
                            // Compare squared distances to avoid sqrt - aggro range 12 -> 144
                            hellmet._hellmetAi._playerInAggroRange = Vector2.DistanceSquared(a, b) < AiStates.SquadAggroRadius * AiStates.SquadAggroRadius;
                        }

                        // no enemy hellmet in range: bots also aggro on nearby enemy structures so
                        // they only hit towers/houses when no players are around to fight.
                        if (!hellmet._hellmetAi._playerInAggroRange && AiStates.CanDamageStructures(in hellmet))
                        {
                            // Fallback scan of enemy towers, then enemy standing houses, against
                            // StructureAggroRadius; it only runs when no enemy hellmet was found
                            // and CanDamageStructures allows it.
                            var botAggro = new Vector2(selfPos.X, selfPos.Z);
                            for (var j = 0; j < world._towerCount && !hellmet._hellmetAi._playerInAggroRange; j++)
                            {
                                var tower = world._towers[j];
                                if (world.AreAllied(tower._ownerId, @base._id)) continue;
                                var t = new Vector2(tower._position.X, tower._position.Z);
                                hellmet._hellmetAi._playerInAggroRange = Vector2.DistanceSquared(botAggro, t) < AiStates.StructureAggroRadius * AiStates.StructureAggroRadius;
                            }

                            for (var j = 0; j < world._baseCount && !hellmet._hellmetAi._playerInAggroRange; j++)
                            {
                                // By ref, so the base struct is read in place while its house
                                // state is checked.
                                ref var otherBase = ref world._bases[j];
                                if (world.AreAllied(otherBase._id, @base._id)) continue;
                                // Bases whose house no longer stands are skipped; the house
                                // position's _x and _y are used as world X and Z.
                                if (!otherBase.HasStandingHouse) continue;
                                var h = new Vector2(otherBase._baseHousePosition._x, otherBase._baseHousePosition._y);
                                hellmet._hellmetAi._playerInAggroRange = Vector2.DistanceSquared(botAggro, h) < AiStates.StructureAggroRadius * AiStates.StructureAggroRadius;
                            }
                        }

                        // "has been hit" timer
                        var hitByPlayer = false;
                        // Any attack event this tick whose _playerId equals the hellmet's base id
                        // sets the combat timer to 5; the loop stops after the first match.
                        for (var j = 0; j < world._attackEvents.Count && !hitByPlayer; j++)
                        {
                            var attackEvent = world._attackEvents[j];
                            
                            if (attackEvent._playerId == hellmet._baseId)
                            {
                                hitByPlayer = true;
                                hellmet._hellmetAi._combatTimer = 5f;
                            }
                        }
                    }
                }
            }

            // Box grounding is purely geometric: bottom at or below terrain height with no upward
            // velocity, ignoring boxes underneath.
            for (var i = 0; i < world._boxCount; i++)
            {
                ref var box = ref world._boxes[i];

                // Half of the box's vertical size: a tall box (_sizeY true) is 2 high, otherwise
                // 1.
                var boxHeight = box._sizeY ? 1f : .5f;

                // Example: a 1-high box at Y 3.5 over terrain 3 has bottom 3.0, so it is grounded
                // when its vertical velocity is at most zero.
                box._isGrounded = (box._position.Y - boxHeight <= world.GetMapHeight(box._position.X, box._position.Z) + .000001f) && (box._linearVelocity.Y <= .000001f);
            }

            for (int i = 0; i < world._itemCount; i++)
            {
                ref var item = ref world._items[i];
                
                var mapHeight = world.GetMapHeight(item._position.X, item._position.Z);

                world.IsOnBox(item._position, .1f, out var standingBoxHeight, out _);

                // An item counts as grounded when its centre is at most 0.5 above terrain plus any
                // box under it, matching the rest height SimulateItems snaps it to.
                item._isGrounded = item._position.Y <= mapHeight + standingBoxHeight + .5f;
            }
        }

        
        /// <summary>
        /// Picks the nearest vehicle within 2.5 units flat distance and inside a 45-degree cone
        /// around the hellmet's facing; returns 0 when none qualifies.
        /// </summary>
        private byte GetClosestVehicleInRange(World world, HellmetState hellmet)
        {
            byte best = 0;
            float bestDist = float.MaxValue;

            Vector3 pos = hellmet._position;
            // Facing is the forward axis rotated by the hellmet's yaw.
            Vector3 facing = Vector3Extensions.Forward.RotateY(hellmet._yaw);
            // Cosine of 45 degrees, about 0.707; a vehicle counts as in front when its direction's
            // dot product with facing reaches this.
            float coneCos = MathF.Cos(45 * MathF.PI / 180f);     // +-45° around facing

            for (int i = 0; i < world._vehicleCount; i++)
            {
                var vehicle = world._vehicles[i];

                // any empty vehicle, or one driven by the player's own base
                if (vehicle._hellmetId != 0)
                {
                    // A driven vehicle only qualifies when its driver can be found and belongs to
                    // the same base.
                    if (world.GetHellmetById(vehicle._hellmetId, out var driver) == -1) continue;
                    if (driver._baseId != hellmet._baseId) continue;
                }

                // flat distance to the chassis
                var toV = vehicle._position - pos;
                // Height is dropped so slopes do not change the reach distance.
                toV.Y = 0;

                var dSqr = toV.LengthSquared();
                // A vehicle centred on the hellmet has no usable direction and is skipped.
                if (dSqr < 0.0001f) continue;

                // only frontal vehicles
                var dir = toV.Normalized();
                if (Vector3.Dot(facing, dir) < coneCos) continue;

                // global radius
                float maxR = 2.5f;
                // Compared squared: a vehicle 2 units away gives 4, within 6.25; one 3 units away
                // gives 9 and is rejected.
                if (dSqr > maxR * maxR) continue;

                if (dSqr < bestDist) { bestDist = dSqr; best = vehicle._id; }
            }

            return best;
        }
        /// <summary>
        /// Finds the box whose nearest XZ point is closest to the hellmet, inside 1.5 units and the
        /// facing cone; with ai set, boxes of allied bases are also excluded. Returns 0 when none
        /// qualifies.
        /// </summary>
        private byte GetClosestBoxInRange(World world, HellmetState hellmet, bool ai = false)
        {
            byte chosen = 0;
            float minCost = float.MaxValue;

            Vector3 pos = hellmet._position;
            Vector3 facing = Vector3Extensions.Forward.RotateY(hellmet._yaw);
            float coneCos = MathF.Cos(45 * MathF.PI / 180f);     // ±45° around facing

            for (int i = 0; i < world._boxCount; i++)
            {
                var box = world._boxes[i];

                // Carried boxes, boxes with a rebounce height set (anything but -1), and towed
                // boxes cannot be picked up.
                if (box._hellmetId != 0) continue;
                if (box._maxRebounceHeight != -1) continue;
                if (world.IsBoxTowed(box._id)) continue;
                if (ai && world.AreAllied(box._baseId, hellmet._baseId)) continue;

                float boxHeight = box._sizeY ? 1f : .5f;
                // The box bottom must lie less than 1 unit from the hellmet's feet; otherwise the
                // box is on another level.
                if (MathF.Abs(box._position.Y - boxHeight - pos.Y) >= 1f) continue;

                // Half extents in X and Z: a large side is 2 wide (half 1), a small side 1 wide
                // (half 0.5).
                float halfW = box._sizeX ? 1 : .5f;
                float halfH = box._sizeZ ? 1 : .5f;

                // closest XZ point on the box to the hellmet
                float closestX = Math.Clamp(pos.X, box._position.X - halfW, box._position.X + halfW);
                float closestZ = Math.Clamp(pos.Z, box._position.Z - halfH, box._position.Z + halfH);

                // flat distance from hellmet to that point of the box
                Vector3 toBox = new Vector3(closestX - pos.X, 0, closestZ - pos.Z);
                float distSqr  = toBox.LengthSquared();

                // The hellmet stands over the box's footprint; the cone test is skipped because
                // the direction would be undefined, and the box is still a candidate.
                if (distSqr < .0001f)
                {
                    if (distSqr < minCost) { minCost = distSqr; chosen = box._id; }

                    continue;
                }

                Vector3 dir = toBox.Normalized();
                if (Vector3.Dot(facing, dir) < coneCos) continue;

                // Example: a box edge 1.2 units ahead gives 1.44, within 2.25; at 1.6 units it
                // gives 2.56 and is rejected.
                float maxRadiusSqr = 1.5f * 1.5f;
                if (distSqr > maxRadiusSqr) continue;

                if (distSqr < minCost) { minCost = distSqr; chosen = box._id; }
            }

            return chosen;
        }
        
        /// <summary>
        /// Converts one player's Intent into events for that base's active hellmet; the systems
        /// consume them later in System.
        /// </summary>
        public void Decide(World world, byte playerId, Intent input)
        {
            world.GetBaseById(playerId, out var playerBase);

            // An sbyte index into the base's hellmet ids; -1 means the base has no active hellmet,
            // and nothing is emitted.
            var pIndex = playerBase._activeHellmetIndex;   // sbyte
            
            if (pIndex == -1) return;
            
            var playerHellmetId = playerBase._hellmetIds[pIndex];

            world.GetHellmetById(playerHellmetId, out var hellmet);

            // Switch and task events are keyed by base; all other events are keyed by the active
            // hellmet.
            if (input._switchHellmet)
            {
                world._switchHellmetEvents.Add(new SwitchHellmetEvent() { _baseId = playerBase._id });
            }
            
            // A move event is emitted on every call, even with zero input, so look and jump state
            // always reach the move system.
            world._moveEvents.Add(new MoveEvent()
            {
                HellmetId   = hellmet._id,
                Move        = input._move,
                Look        = input._look,
                Jump        = input._jump,
                VehicleTop  = input._vehicleTop
            });
            
            if (input._carry)
            {
                world._boxPickupDropEvents.Add(new BoxPickupDropEvent()
                {
                    _hellmetId = hellmet._id,
                });
            }
            
            if (input._destroy)
            {
                world._boxDestroyEvents.Add(new BoxDestroyEvent()
                {
                    _hellmetId = hellmet._id
                });
            }
            
            if (input._action)
            {
                world._actionEvents.Add(new ActionEvent()
                {
                    _hellmetId = hellmet._id
                });
            }

            // The attack event carries the player's base id; BuildSensors compares it with hellmet
            // base ids for the combat timer.
            if (input._attack)
            {
                world._attackEvents.Add(new AttackEvent()
                {
                    _hellmetId = hellmet._id,
                    _playerId = playerId
                });
            }
            
            if (input._switchTask)
            {
                world._switchTaskEvents.Add(new SwitchTaskEvent()
                {
                    _baseId = playerBase._id,
                    _buildType = input._buildOrder
                });
            }
        }
        
        /// <summary>
        /// Runs every system's event handling once with the fixed dt; each system sees world
        /// changes already made by the systems before it in this list.
        /// </summary>
        public void System(World world)
        {
            // Example: 64 ticks per second gives dt = 0.015625.
            var dt = 1f / _ticksPerSecond; 
            
            _aiSystem.HandleEvents(world, dt);
            _actionSystem.HandleEvents(world, dt);
            _switchHellmetSystem.HandleEvents(world, dt);
            _moveSystem.HandleEvents(world, dt);
            _boxSystem.HandleEvents(world, dt);
            _spawnSystem.HandleEvents(world, dt);
            _boxDestroySystem.HandleEvents(world, dt);
            _attackSystem.HandleEvents(world, dt);
            _towerSystem.HandleEvents(world, dt);
            _pickupDropSystem.HandleEvents(world, dt);
            _itemSystem.HandleEvents(world, dt);
            _projectileSystem.HandleEvents(world, dt);
            _winLoseSystem.HandleEvents(world, dt);
        }

        /// <summary>
        /// Integrates loose boxes only, meaning boxes that are not carried, not owned by a base and
        /// not towed; it handles landing, base placement, and marking boxes that must rebounce.
        /// </summary>
        private void SimulateBoxes(World world, float dt)
        {
            for (var boxIndex = 0; boxIndex < world._boxCount; boxIndex++)
            {
                ref var box = ref world._boxes[boxIndex];
                if (box._hellmetId == 0 && box._baseId == 0 && !world.IsBoxTowed(box._id))
                {
                    // Frame-rate-independent damping of horizontal push velocity; at 64 ticks, dt
                    // * 60 = 0.9375 and the factor is about 0.859 per tick.
                    DampExternal(ref box._externalVelocity, MathF.Pow(.85f, dt * 60f));

                    // Combined velocity is used for the landing tests and the position step, but
                    // gravity is added only to the linear part.
                    Vector3 v = box._linearVelocity + box._externalVelocity;
                    var mapHeight = world.GetMapHeight(box._position.X, box._position.Z);

                    // First place any box that has landed on a free base slot.
                    if (v.Y <= 0 && TryBuildOnLanding(world, ref box))
                    {
                        continue;
                    }

                    // Box has landed on terrain - stop it (don't fall through).
                    if (v.Y <= 0 && box._position.Y - .5f < mapHeight)
                    {
                        box._linearVelocity     = Vector3.Zero;
                        box._externalVelocity   = Vector3.Zero;
                        box._position           = box._position.SnapToGrid();
                        box._position.Y         = world.GetMapHeight(box._position.X, box._position.Z) + .5f;
                        continue;
                    }

                    box._position += v * dt;

                    // Gravity uses the grounded flag from BuildSensors, so it reflects last tick's
                    // position.
                    if (!box._isGrounded && box._hellmetId == 0)
                    {
                        ApplyGravity(ref box._linearVelocity, dt);
                    }

                    // Terrain height and grid cell are taken at the position after the move.
                    var repositionedHeight = world.GetMapHeight(box._position.X, box._position.Z);
                    var gridPos = box._position.ConvertPositionToGrid();

                    var isFree = !world.BoxCanBePlaced(gridPos._x, gridPos._y);

                    // If we hit ground or we hit a box
                    if (repositionedHeight + .5f + .000001f >= box._position.Y && isFree)
                    {
                        // Setting a rebounce height (any value but -1) excludes the box from
                        // pickup and vehicle crush checks; the terrain height is stored truncated
                        // to an sbyte.
                        box._maxRebounceHeight = (sbyte)repositionedHeight;
                    }

                    // Falling within 1.5 above terrain onto a cell that already holds another box
                    // also sets the rebounce height.
                    if (v.Y < 0 && box._position.Y <= mapHeight + 1.5f && world.HasBoxAt(gridPos._x, gridPos._y, out var boxHeight, box._id))
                    {
                        box._maxRebounceHeight = (sbyte)repositionedHeight;
                    }

                    // Falling onto a hellmet's head sets the rebounce height as well.
                    if (v.Y < 0 && HitsHellmetFromAbove(world, in box))
                    {
                        box._maxRebounceHeight = (sbyte)repositionedHeight;
                    }

                    // box stops at a house roof; the top collider is the exact house box
                    if (v.Y < 0 && world.IsInsideHouse(box._position, HellmetCapsuleRadius, out _)
                        && world.TryGetHouseBoundsAt(box._position, out _, out var houseMax))
                    {
                        box._position.Y = houseMax.Y;
                        box._maxRebounceHeight = (sbyte)Math.Min(houseMax.Y, 127);
                    }
                }
            }
        }
        
        /// <summary>
        /// Turns a landed box into a base building block when it rests on a valid slot of the base
        /// it landed in and the base can pay for it; returns false and changes nothing otherwise.
        /// </summary>
        private static bool TryBuildOnLanding(World world, ref BoxState box)
        {
            // only a loose preview block can become a base constructor
            if (box._boxBuildType != BoxBuildType.None && box._boxBuildType != BoxBuildType.Single) return false;

            if (!world.IsInsideBase(box._position, out var gridCell, out var landingBase)) return false;
            // The slot is chosen from the base and grid cell; no slot means the box falls through
            // to normal landing handling.
            if (!BaseMath.TryGetPlacementSlot(landingBase, gridCell, out var targetSlot)) return false;

            // must be resting on the target base slot, not falling through to a lower floor
            if (box._position.Y > BaseMath.GetSlotRestHeight(world, gridCell, targetSlot) + .000001f) return false;

            // required resources available right now
            if (!BaseMath.EvaluatePlacement(world, ref box, landingBase, gridCell, out _)) return false;

            // Marks the box as a single block, stops it, resets the rebounce height to -1, then
            // lets the base merge its slots; bases are stored at index id - 1.
            box._boxBuildType = BoxBuildType.Single;
            box._linearVelocity = Vector3.Zero;
            box._externalVelocity = Vector3.Zero;
            box._maxRebounceHeight = -1;
            BaseMath.TryCombine(world, world._bases[landingBase._id - 1]._slots);
            return true;
        }

        /// <summary>
        /// True when a hellmet on foot stands under the box: the box bottom lies between the
        /// hellmet's feet and 2 units above, and the hellmet centre is within 0.5 of the box's XZ
        /// rectangle.
        /// </summary>
        private static bool HitsHellmetFromAbove(World world, in BoxState box)
        {
            float halfW = box._sizeX ? 1 : .5f;
            float halfH = box._sizeY ? 1 : .5f;
            float halfD = box._sizeZ ? 1 : .5f;
            // The box bottom is the centre minus half the vertical size, which is 1 for tall boxes
            // and 0.5 otherwise.
            float boxBottom = box._position.Y - halfH;

            for (int i = 0; i < world._hellmetCount; i++)
            {
                var hellmet = world._hellmets[i];
                if (hellmet._vehicleId != 0) continue;
                if (boxBottom > hellmet._position.Y + 2f || boxBottom < hellmet._position.Y) continue;

                float cx = Math.Clamp(hellmet._position.X, box._position.X - halfW, box._position.X + halfW);
                float cz = Math.Clamp(hellmet._position.Z, box._position.Z - halfD, box._position.Z + halfD);
                float dx = hellmet._position.X - cx;
                float dz = hellmet._position.Z - cz;
                // Example: a hellmet 0.4 beyond the box edge gives 0.16, within 0.25, so it counts
                // as hit.
                if (dx * dx + dz * dz <= HellmetCapsuleRadius * HellmetCapsuleRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves one hellmet against other hellmets, loose boxes, houses, towers and stationary
        /// vehicles, changing only its X and Z position and its horizontal velocity.
        /// </summary>
        private void CheckColliders(World world, ref HellmetState hellmet, float dt)
        {
            // Other hellmets
            for (int i = 0; i < world._hellmetCount; i++)
            {
                var other = world._hellmets[i];
                if (hellmet._id == other._id) continue;
                // Only hellmets whose feet are less than 1 unit apart vertically can collide.
                if (MathF.Abs(hellmet._position.Y - other._position.Y) >= 1) continue;

                Vector3 p0   = hellmet._position;
                Vector3 p1   = p0  + hellmet._linearVelocity * dt;
                Vector3 c1   = other._position;

                // Swept test over this tick's motion; on contact the hellmet is moved to the
                // contact point along its path before the overlap push.
                if (Physics.CapsuleVsCapsule(p0, p1, HellmetCapsuleRadius, c1, HellmetCapsuleRadius, out var t0))
                {
                    // Predict where it will be when the collision happens
                    Vector3 hitPos = Vector3.Lerp(p0, p1, t0);
                    
                    hellmet._position = hitPos;
                }
                
                if (Physics.ResolveCapsuleCapsule_PushOut(hellmet._position, HellmetCapsuleRadius, other._position, HellmetCapsuleRadius, out var normal, out var overlap))
                {
                    // Position correction - remove overlap
                    hellmet._position.X += normal.X * overlap * 0.5f;
                    hellmet._position.Z += normal.Z * overlap * 0.5f;

                    // Velocity response - don't decrease the Y!!!!
                    float vn = Vector3.Dot(hellmet._linearVelocity, normal);
                    // Only the velocity component pointing into the other hellmet is cancelled, so
                    // sliding past is kept and vertical speed is untouched.
                    if (vn < 0f)
                    {
                        hellmet._linearVelocity.X -= normal.X * vn;
                        hellmet._linearVelocity.Z -= normal.Z * vn;
                    }
                }
            }
            
            // Boxes
            for (int i = 0; i < world._boxCount; i++)
            {
                var box = world._boxes[i];

                // Carried boxes travel with their carrier and are not obstacles.
                if (box._hellmetId != 0) continue;

                var mapHeight = world.GetMapHeight(box._position.X, box._position.Z);
                // Full box size: each large axis is 2, each small axis 1.
                Vector3 boxSize = new Vector3(box._sizeX ? 2 : 1f, box._sizeY ? 2f : 1f, box._sizeZ ? 2f : 1f);
                
                // AABB of the box
                
                float bottom = hellmet._position.Y,           top = hellmet._position.Y + 2f;
                float boxBot = box._position.Y - boxSize.Y / 2, boxTop = box._position.Y + boxSize.Y / 2;

                // Boxes lifted more than 2 above terrain are ignored, as are boxes whose height
                // range does not overlap the hellmet's span from feet to feet + 2.
                if (box._position.Y > mapHeight + 2f || bottom >= boxTop || top <= boxBot) continue;

                Vector3 b0 = hellmet._position;
                Vector3 b1 = b0  + new Vector3(hellmet._linearVelocity.X, 0, hellmet._linearVelocity.Z) * dt;
                
                // A swept hit projects the horizontal velocity onto the wall plane, so the hellmet
                // slides along the box instead of stopping; a near-zero normal is ignored.
                if (Physics.CapsuleVsAABB(b0, b1, HellmetCapsuleRadius, box._position, boxSize / 2, out var t, out var hitNormal)
                    && hitNormal.LengthSquared() > .000001f)
                {
                    // project the hellmet velocity onto the wall plane
                    Vector3 proj = hellmet._linearVelocity.ProjectOnPlane(hitNormal);
                    hellmet._linearVelocity.X = proj.X;
                    hellmet._linearVelocity.Z = proj.Z;
                }
                
                // Separate static push-out, which runs even when the sweep found nothing, using a
                // half extent of 0.5.
                if (Physics.ResolveCapsuleAABB_PushOut(ref hellmet._position, HellmetCapsuleRadius, box._position, .5f, out var n, out var d))
                {
                    hellmet._position.X += n.X * d;
                    hellmet._position.Z += n.Z * d;
                    
                    float vn = Vector3.Dot(hellmet._linearVelocity, n);
                    
                    if (vn < 0f)
                    {
                        hellmet._linearVelocity.X -= n.X * vn;
                        hellmet._linearVelocity.Z -= n.Z * vn;
                    }
                }
            }

            // Bases
            for (int i = 0; i < world._baseCount; i++)
            {
                // Houses only push while the hellmet's feet are below the roof height, which lets
                // a hellmet stand on the roof.
                if (!world.TryGetHouseBounds(i, out var min, out var max)) continue;
                if (hellmet._position.Y >= max.Y - .000001f) continue;
                if (!Physics.ResolveCapsuleAABB_PushOut(ref hellmet._position, HellmetCapsuleRadius, min, max, out var n, out var depth)) continue;

                hellmet._position.X += n.X * depth;
                hellmet._position.Z += n.Z * depth;

                float vn = Vector3.Dot(hellmet._linearVelocity, n);
                if (vn < 0f)
                {
                    hellmet._linearVelocity.X -= n.X * vn;
                    hellmet._linearVelocity.Z -= n.Z * vn;
                }
            }

            // Towers
            for (int i = 0; i < world._towerCount; i++)
            {
                var tower = world._towers[i];
                // Towers act as a radius-1.5 column 3 units tall above their base position.
                if (hellmet._position.Y >= tower._position.Y + 3f) continue;
                
                if (!Physics.ResolveCapsuleCapsule_PushOut(hellmet._position, HellmetCapsuleRadius, tower._position, 1.5f, out var n, out var d)) continue;

                hellmet._position.X += n.X * d;
                hellmet._position.Z += n.Z * d;

                float vn = Vector3.Dot(hellmet._linearVelocity, n);
                
                if (vn < 0f)
                {
                    hellmet._linearVelocity.X -= n.X * vn;
                    hellmet._linearVelocity.Z -= n.Z * vn;
                }
            }
            
            // Vehicles
            for (int i = 0; i < world._vehicleCount; i++)
            {
                var vehicle = world._vehicles[i];
                // Only vehicles with zero throttle push hellmets aside; moving ones are handled by
                // the crush flag, and crushed hellmets are not pushed at all.
                if (MathF.Abs(vehicle._throttle) > .000001f) continue;      // moving vehicle: crush only
                if (hellmet._isCrushed) continue;
                if (MathF.Abs(hellmet._position.Y - vehicle._position.Y) > 2f) continue;
                
                if (!Physics.ResolveCapsuleVehicle_PushOut(hellmet._position, HellmetCapsuleRadius, vehicle._position, vehicle._rotationBottom, 0.8f, 1f, out var n, out var depth)) continue;
                
                hellmet._position.X += n.X * depth;
                hellmet._position.Z += n.Z * depth;

                float vn = Vector3.Dot(hellmet._linearVelocity, n);

                if (vn < 0f)
                {
                    hellmet._linearVelocity.X -= n.X * vn;
                    hellmet._linearVelocity.Z -= n.Z * vn;
                }
            }
        }

        /// <summary>
        /// Looks one tick ahead and, if the predicted position leaves the playable area, stops
        /// outward velocity and pins the hellmet to the edge; the outer 1-unit ring of the map is
        /// kept clear.
        /// </summary>
        private void CheckBorders(World world, ref HellmetState hellmet, float dt)
        {
            // Predict one tick ahead
            var predictedMove = (hellmet._linearVelocity + hellmet._externalVelocity) * dt;
            var lookPos = hellmet._position + predictedMove;

            // Clamp against the map borders
            if (lookPos.X >= world._width - 1)
            {
                hellmet._linearVelocity.X  = MathF.Min(0f, hellmet._linearVelocity.X);
                hellmet._externalVelocity.X = MathF.Min(0f, hellmet._externalVelocity.X);
                hellmet._position.X = world._width - 1 - .000001f;
            }
            // Lower edges are pinned at 1 and only positive velocity is kept.
            if (lookPos.X < 1)
            {
                hellmet._linearVelocity.X  = MathF.Max(0f,  hellmet._linearVelocity.X);
                hellmet._externalVelocity.X = MathF.Max(0f, hellmet._externalVelocity.X);
                hellmet._position.X = 1;
            }
            if (lookPos.Z >= world._height - 1)
            {
                hellmet._linearVelocity.Z  = MathF.Min(0f, hellmet._linearVelocity.Z);
                hellmet._externalVelocity.Z = MathF.Min(0f, hellmet._externalVelocity.Z);
                hellmet._position.Z = world._height - 1 - .000001f;
            }
            if (lookPos.Z < 1)
            {
                hellmet._linearVelocity.Z  = MathF.Max(0f,  hellmet._linearVelocity.Z);
                hellmet._externalVelocity.Z = MathF.Max(0f, hellmet._externalVelocity.Z);
                hellmet._position.Z = 1;
            }
        }

        /// <summary>
        /// Integrates every projectile by type; only grenades interact with terrain, houses and
        /// bodies here.
        /// </summary>
        private void SimulateProjectiles(World world, float dt)
        {
            for (int i = 0; i < world._projectileCount; i++)
            {
                ref var p = ref world._projectiles[i];

                switch (p._projectileType)
                {
                    case ProjectileType.Granade:
                    {
                        p._position += p._linearVelocity * dt;

                        var mapHeight = world.GetMapHeight(p._position.X, p._position.Z);

                        // Terrain bounce.
                        if (p._position.Y < mapHeight + .000001f && p._linearVelocity.Y < 0)
                        {
                            world.GetNormal(p._position.X, p._position.Z);

                            p._linearVelocity.Y = -p._linearVelocity.Y * 0.3f; // Bounce.

                            DampExternal(ref p._linearVelocity, MathF.Pow(.85f, dt * 120f));
                        }
                        
                        // Terrain stop.
                        if (p._position.Y < mapHeight && MathF.Abs(p._linearVelocity.Y) < 0f)
                        {
                            p._linearVelocity.Y = 0;
                            p._linearVelocity.X = 0;
                            p._linearVelocity.Z = 0;
                            p._position.Y = mapHeight;
                        }
                        else
                        {
                            // Gravity is applied in the same step as the bounce, so a bounce also
                            // loses part of its upward speed at once.
                            ApplyGravity(ref p._linearVelocity, dt);
                        }

                        // house: bounce off the nearest face
                        if (world.TryGetHouseBoundsAt(p._position, out var min, out var max)
                            && world.IsInsideHouse(p._position, 0, out var _))
                        {
                            // Distance to the nearest face on each axis; the smallest of the three
                            // picks the face. Example: 0.2 from the roof and 0.6 from the nearest
                            // sides selects the roof.
                            var left = Math.Min(p._position.X - min.X, max.X - p._position.X);
                            var top = Math.Min(p._position.Y - min.Y, max.Y - p._position.Y);
                            var front = Math.Min(p._position.Z - min.Z, max.Z - p._position.Z);

                            // bounce on the top pad only
                            if (top <= left && top <= front)
                            {
                                // Whichever of roof or floor is closer gets the grenade, and its
                                // vertical speed reverses at 40 percent.
                                var aboveRoof = p._position.Y - min.Y > max.Y - p._position.Y;
                                p._position.Y = aboveRoof ? max.Y : min.Y;
                                p._linearVelocity.Y = -p._linearVelocity.Y * 0.4f;
                            }
                            // side/face of the house: reverse horizontal movement
                            else if (left <= front)
                            {
                                var leftSide = p._position.X - min.X < max.X - p._position.X;
                                p._position.X = leftSide ? min.X : max.X;
                                p._linearVelocity.X = -p._linearVelocity.X * 0.4f;
                            }
                            else
                            {
                                var frontSide = p._position.Z - min.Z < max.Z - p._position.Z;
                                p._position.Z = frontSide ? min.Z : max.Z;
                                p._linearVelocity.Z = -p._linearVelocity.Z * 0.4f;
                            }
                        }

                        BounceOffBodies(world, ref p);
                        
                        break;
                    }
                    // Rockets fly in a straight line with no gravity or collision in this method.
                    case ProjectileType.Rocket:
                    {
                        p._position += p._linearVelocity * dt;
                        break;
                    }
                    // Mortar shells follow a ballistic arc with the usual gravity but no collision
                    // here.
                    case ProjectileType.Mortar:
                    {
                        p._position += p._linearVelocity * dt;
                        ApplyGravity(ref p._linearVelocity, dt);
                        break;
                    }
                    
                    // Any other projectile type aborts the tick with an exception.
                    default: throw new ArgumentOutOfRangeException();
                }
            }
        }

        // grenades bounce off hellmet and vehicle colliders
        private static void BounceOffBodies(World world, ref ProjectileState projectile)
        {
            // Grenades bounce off hellmets on foot and off vehicles when their height lies within
            // 2 units above the body's base.
            for (int i = 0; i < world._hellmetCount; i++)
            {
                var hellmet = world._hellmets[i];
                if (hellmet._vehicleId != 0) continue;
                if (projectile._position.Y < hellmet._position.Y || projectile._position.Y > hellmet._position.Y + 2f) continue;

                // Grenade radius 0.25 against a widened hellmet radius of 0.75; the grenade is
                // pushed out and its velocity reflected.
                if (Physics.ResolveCapsuleCapsule_PushOut(projectile._position, 0.25f, hellmet._position, 0.75f, out var n, out var d))
                {
                    projectile._position += n * d;
                    ReflectHorizontal(ref projectile._linearVelocity, n);
                }
            }

            for (int i = 0; i < world._vehicleCount; i++)
            {
                var vehicle = world._vehicles[i];
                if (projectile._position.Y < vehicle._position.Y || projectile._position.Y > vehicle._position.Y + 2f) continue;

                // Uses the same 0.8 by 1 footprint size parameters as the crush and push-out tests
                // elsewhere in this class.
                if (Physics.ResolveCapsuleVehicle_PushOut(projectile._position, 0.25f, vehicle._position, vehicle._rotationBottom, 0.8f, 1f, out var n, out var d))
                {
                    projectile._position += n * d;
                    ReflectHorizontal(ref projectile._linearVelocity, n);
                }
            }
        }

        /// <summary>
        /// Reflects the velocity off the normal with 40 percent restitution: subtracting 1.4 × vn
        /// turns a normal speed of -5 into +2; velocities already moving away are left unchanged.
        /// </summary>
        private static void ReflectHorizontal(ref Vector3 velocity, Vector3 normal)
        {
            float vn = Vector3.Dot(velocity, normal);
            if (vn >= 0f) return;

            velocity -= normal * (vn * 1.4f);
        }

        /// <summary>
        /// Moves every hellmet for one tick; mounted hellmets copy their vehicle, the rest pick
        /// exactly one movement mode in priority order.
        /// </summary>
        private void SimulateHellmets(World world, float dt)
        {
            for (var i = 0; i < world._hellmetCount; i++)
            {
                ref var hellmet = ref world._hellmets[i];

                // A mounted hellmet does not simulate; it rides its vehicle.
                if (hellmet._vehicleId != 0)
                {
                    world.GetVehicleById(hellmet._vehicleId, out var vehicle);
                    // The vehicle's bottom rotation is in degrees; it is converted to radians for
                    // the hellmet's yaw.
                    hellmet._position = vehicle._position;        // seat on the chassis (vehicle runs first)
                    hellmet._yaw = vehicle._rotationBottom * (MathF.PI / 180f);
                    continue;
                }
            
                // Same time-scaled damping as for boxes, about 0.859 per tick at 64 ticks.
                DampExternal(ref hellmet._externalVelocity, MathF.Pow(.85f, dt * 60f));
            
                // Borders and colliders adjust position and velocity first, so the prediction
                // below uses corrected values.
                CheckBorders(world, ref hellmet, dt);
                CheckColliders(world, ref hellmet, dt);

                // --- Predict next position
                var mapHeight = world.GetMapHeight(hellmet._position.X, hellmet._position.Z);
                // Predicted position for next tick, used for the steep-tile ramp test and for
                // normal walking.
                var nextPos   = hellmet._position + (hellmet._linearVelocity + hellmet._externalVelocity) * dt;
                var steepNext = world.GetIsTooSteep(nextPos);
                var nextMapH  = world.GetMapHeight(nextPos.X, nextPos.Z);

                // --- Priority 1: sliding tile
                if (hellmet._isGrounded && hellmet._isOverSlidingTile)
                {
                    SimulateSliding(world, ref hellmet, dt);
                }

                // --- Priority 2: jump impulse
                else if (hellmet._isGrounded && hellmet._jumping)
                {
                    // A jump moves horizontally with wall checks at the current foot height, then
                    // applies vertical speed and gravity.
                    TryMoveXZ(world, ref hellmet._position, ref hellmet._linearVelocity, ref hellmet._externalVelocity, hellmet._position.Y, dt);

                    hellmet._position.Y += (hellmet._linearVelocity.Y + hellmet._externalVelocity.Y) * dt;
                    ApplyGravity(ref hellmet._linearVelocity, dt);
                }

                // --- Priority 3: walking UP into a steep tile -> act as ramp
                else if (hellmet._isGrounded && steepNext && nextMapH > mapHeight)
                {
                    // Walking uphill onto a steep tile: vertical speed is cleared and wall checks
                    // at foot height decide whether the horizontal move is allowed.
                    hellmet._linearVelocity.Y = 0f;                                     // cancel any jump vel this tick
                    TryMoveXZ(world, ref hellmet._position, ref hellmet._linearVelocity, ref hellmet._externalVelocity, hellmet._position.Y, dt);

                    hellmet._position.Y += (hellmet._linearVelocity.Y + hellmet._externalVelocity.Y) * dt;
                    ApplyGravity(ref hellmet._linearVelocity, dt);
                }

                // --- Priority 4: normal grounded walking
                else if (hellmet._isGrounded)
                {
                    // Box height at the predicted position, so stepping onto or off a box changes
                    // the snap height.
                    world.IsOnBox(nextPos, HellmetCapsuleRadius, out var nextStandingBoxHeight, out _);

                    // commit XZ first - circle check matches the renderer footprint
                    hellmet._position = nextPos;

                    // snap to ground only if the footprint still touches it (edge-detect ledges)
                    if (Physics.CheckCylinderFootprint(nextPos, HellmetCapsuleRadius, nextMapH + nextStandingBoxHeight, hellmet._linearVelocity))
                    {
                        // When the footprint no longer touches ground the Y stays unchanged; next
                        // tick BuildSensors clears the grounded flag and the airborne branch takes
                        // over.
                        SnapToGround(world, ref hellmet, nextStandingBoxHeight);
                    }
                }

                // --- Priority 5: airborne
                else
                {
                    // In the air, horizontal moves are wall-checked at the current height and
                    // gravity pulls the hellmet down.
                    TryMoveXZ(world, ref hellmet._position, ref hellmet._linearVelocity, ref hellmet._externalVelocity, hellmet._position.Y, dt);
                    hellmet._position.Y += (hellmet._linearVelocity.Y + hellmet._externalVelocity.Y) * dt;
                    ApplyGravity(ref hellmet._linearVelocity, dt);
                }
            }
        }

        /// <summary>
        /// Turns, moves and ground-snaps each vehicle; a move is taken only if it passes the
        /// steepness and all obstacle tests, otherwise the vehicle stays put.
        /// </summary>
        private void SimulateVehicles(World world, float dt)
        {
            for (var i = 0; i < world._vehicleCount; i++)
            {
                ref var vehicle = ref world._vehicles[i];

                // mount cooldown decays every tick
                if (vehicle._enterDelayTicks > 0) vehicle._enterDelayTicks--;

                // Steering, turret and gun inputs are in degrees per second scaled by 60, 60 and
                // 10; steering 1 at 64 ticks turns 0.9375 degrees per tick.
                vehicle._rotationBottom += vehicle._steering * 60f * dt;
                vehicle._rotationTop.X += vehicle._turretInput * 60f * dt;
                vehicle._rotationTop.Y += vehicle._gunInput * 10f * dt;

                float yawRad = vehicle._rotationBottom * (MathF.PI / 180f);
                // Yaw 0 faces +Z and yaw 90 faces +X.
                var forward  = new Vector3(MathF.Sin(yawRad), 0f, MathF.Cos(yawRad));
                
                // Full throttle moves 8 units per second along the forward axis.
                var next = vehicle._position + forward * vehicle._throttle * 8f * dt;
                next.Y = world.GetMapHeight(next.X, next.Z);
                var iX = (int)MathF.Floor(next.X);
                var iZ = (int)MathF.Floor(next.Z);
                var steep = world.GetIsTooSteep(iX, iZ);
                // Steep tiles block only when the move would climb; level or downhill moves over
                // them are allowed.
                var risingOnly = next.Y <= vehicle._position.Y + .000001f;

                if ((!steep || risingOnly)
                    && !WouldHitOtherVehicle(world, vehicle._id, vehicle._position, next)
                    && !WouldHitSolidBox(world, in vehicle, next)
                    && !WouldHitHouse(world, vehicle._position, next)
                    && !WouldHitTower(world, vehicle._position, next))
                {
                    vehicle._position = next;     // only clear paths are taken; steep blocks
                }

                // Re-snaps Y every tick, whether the move was taken or not.
                vehicle._position.Y = world.GetMapHeight(vehicle._position.X, vehicle._position.Z);
            }
        }

        /// <summary>
        /// True only when the next position is within 2 units of another vehicle and closer to it
        /// than now, so overlapping vehicles can still drive apart.
        /// </summary>
        private static bool WouldHitOtherVehicle(World world, byte selfId, Vector3 currentPos, Vector3 nextPos)
        {
            const float sepMinSqr = 2f * 2f;

            for (int i = 0; i < world._vehicleCount; i++)
            {
                var other = world._vehicles[i];
                if (other._id == selfId) continue;

                float dxN = other._position.X - nextPos.X;
                float dzN = other._position.Z - nextPos.Z;
                float distSqrN = dxN * dxN + dzN * dzN;
                if (distSqrN >= sepMinSqr) continue;

                float dxC = other._position.X - currentPos.X;
                float dzC = other._position.Z - currentPos.Z;
                float distSqrC = dxC * dxC + dzC * dzC;

                if (distSqrN < distSqrC) return true;
            }
            return false;
        }

        // base houses are solid: refuse driving into one that is standing.
        private static bool WouldHitHouse(World world, Vector3 currentPos, Vector3 nextPos)
        {
            // Blocks a move that comes within 1 unit of a standing house's XZ rectangle and gets
            // closer to it; houses more than 1.5 above or below are ignored.
            for (int i = 0; i < world._baseCount; i++)
            {
                if (!world.TryGetHouseBounds(i, out var min, out var max)) continue;
                if (nextPos.Y > max.Y + 1.5f || nextPos.Y + 1.5f < min.Y) continue;

                float distAfter = DistanceSquaredToBoxXZ(nextPos, min, max);
                if (distAfter >= 1 * 1) continue;

                float distCur = DistanceSquaredToBoxXZ(currentPos, min, max);
                if (distAfter < distCur) return true;
            }
            return false;
        }

        // towers are solid like houses: refuse moving into one.
        private static bool WouldHitTower(World world, Vector3 currentPos, Vector3 nextPos)
        {
            // Towers block vehicles within 2.5 units on XZ, across their 3-unit height plus a 1.5
            // margin, again only when the move gets closer.
            const float towerRadius = 2.5f;
            const float sepMinSqr = towerRadius * towerRadius;

            for (int i = 0; i < world._towerCount; i++)
            {
                var tower = world._towers[i];
                if (nextPos.Y > tower._position.Y + 3f + 1.5f || nextPos.Y + 1.5f < tower._position.Y) continue;

                float dxN = tower._position.X - nextPos.X;
                float dzN = tower._position.Z - nextPos.Z;
                float distSqrN = dxN * dxN + dzN * dzN;
                if (distSqrN >= sepMinSqr) continue;

                float dxC = tower._position.X - currentPos.X;
                float dzC = tower._position.Z - currentPos.Z;
                float distSqrC = dxC * dxC + dzC * dzC;

                if (distSqrN < distSqrC) return true;
            }

            return false;
        }

        /// <summary>
        /// Squared distance from a point to an XZ rectangle, 0 inside it. Example: a point at X 5
        /// with the box spanning X 2 to 4 and inside on Z gives 1.
        /// </summary>
        private static float DistanceSquaredToBoxXZ(Vector3 point, Vector3 min, Vector3 max)
        {
            float dx = MathF.Max(0f, MathF.Max(min.X - point.X, point.X - max.X));
            float dz = MathF.Max(0f, MathF.Max(min.Z - point.Z, point.Z - max.Z));
            return dx * dx + dz * dz;
        }

        // Base-owned boxes that nobody carries or tows act as solid obstacles for vehicles.
        private static bool WouldHitSolidBox(World world, in VehicleState vehicle, Vector3 nextPos)
        {
            // Only base-owned boxes that are neither carried nor towed block vehicles, and only
            // within their height plus 1.5 of the vehicle's height.
            for (int i = 0; i < world._boxCount; i++)
            {
                var box = world._boxes[i];
                if (box._baseId == 0 || box._hellmetId != 0) continue;            // only base boxes
                if (world.IsBoxTowed(box._id)) continue;

                float boxHeight = box._sizeY ? 1f : .5f;
                if (MathF.Abs(box._position.Y - vehicle._position.Y) > boxHeight + 1.5f) continue;
                
                float halfW = box._sizeX ? 1f : .5f, halfH = box._sizeZ ? 1f : .5f;
                // Half diagonal of the box footprint; a 1 by 1 box gives about 0.707, so the
                // vehicle must stay about 1.707 from its centre.
                float boxRadius = MathF.Sqrt(halfW * halfW + halfH * halfH);
                float sepMinSqr = (1f + boxRadius) * (1f + boxRadius);

                float dxN = box._position.X - nextPos.X;
                float dzN = box._position.Z - nextPos.Z;
                float distSqrN = dxN * dxN + dzN * dzN;
                if (distSqrN >= sepMinSqr) continue;

                float dxC = box._position.X - vehicle._position.X;
                float dzC = box._position.Z - vehicle._position.Z;
                float distSqrC = dxC * dxC + dzC * dzC;
                
                if (distSqrN < distSqrC) return true;
            }
            return false;
        }
        
        /// <summary>
        /// Integrates one tick in a fixed order: hellmets, boxes, items, projectiles, vehicles,
        /// then towing, which must follow vehicle movement to place towed boxes behind the new
        /// vehicle positions.
        /// </summary>
        public void Simulate(World world)
        {
            var dt = 1f / _ticksPerSecond; 
            
            SimulateHellmets(world, dt);
            SimulateBoxes(world, dt);
            SimulateItems(world, dt);
            SimulateProjectiles(world, dt);
            SimulateVehicles(world, dt);
            SimulateTowing(world, dt);
        }

        /// <summary>
        /// Maintains each vehicle's two-slot tow chain, then marks free grounded or airborne boxes
        /// under vehicles for rebounce.
        /// </summary>
        private void SimulateTowing(World world, float dt)
        {
            for (var vIdx = 0; vIdx < world._vehicleCount; vIdx++)
            {
                ref var v = ref world._vehicles[vIdx];

                // Drop links to boxes that no longer exist.
                if (v._towedBoxId0 != 0 && world.GetBoxById(v._towedBoxId0, out _) == -1)
                {
                    v._towedBoxId0 = v._towedBoxId1;
                    v._towedBoxId1 = 0;
                }

                if (v._towedBoxId1 != 0 && world.GetBoxById(v._towedBoxId1, out _) == -1)
                    v._towedBoxId1 = 0;

                // Hitch: a moving vehicle latches onto free boxes under it, one per child slot.
                if (MathF.Abs(v._throttle) > 0.000001f && (v._towedBoxId0 == 0 || v._towedBoxId1 == 0))
                    TryAttachBox(world, ref v);

                // Tow child0 behind the vehicle and child1 behind child0.
                if (v._towedBoxId0 != 0)
                {
                    // The box is fetched by id, moved by FollowLeader, then written back to the
                    // world's box array at the returned index.
                    var boxIdx = world.GetBoxById(v._towedBoxId0, out var box0);

                    // Slot 0 trails the vehicle by up to 2.3 units; slot 1 trails slot 0's box by
                    // up to 1.6.
                    FollowLeader(world, ref box0, v._position, 2.3f);

                    world._boxes[boxIdx] = box0;
                }

                if (v._towedBoxId1 != 0)
                {
                    world.GetBoxById(v._towedBoxId0, out var leader);
                    var boxIdx = world.GetBoxById(v._towedBoxId1, out var box1);
                    
                    FollowLeader(world, ref box1, leader._position, 1.6f);

                    world._boxes[boxIdx] = box1;
                }
            }

            // Crush: a vehicle smashes free boxes underneath it.
            for (var i = 0; i < world._boxCount; i++)
            {
                ref var box = ref world._boxes[i];
                // Only free, untowed boxes with no rebounce height pending can be crushed.
                if (box._hellmetId != 0 || box._baseId != 0) continue;
                if (box._maxRebounceHeight != -1) continue;
                if (world.IsBoxTowed(box._id)) continue;
                
                for (int j = 0; j < world._vehicleCount; j++)
                {
                    var vehicle = world._vehicles[j];
                    if (MathF.Abs(box._position.Y - vehicle._position.Y) > 2f) continue;
                    // Footprint (1x2) with a small margin so a box on the edge still counts.
                    if (!Physics.PointInVehicleFootprint(
                            box._position, vehicle._position, vehicle._rotationBottom, 0.8f, 1f, 0.4f))
                        continue;

                    // both tow slots taken, or the box is airborne: rebounce the crushed box.
                    if (vehicle._towedBoxId0 != 0 && vehicle._towedBoxId1 != 0 || !box._isGrounded)
                    {
                        box._maxRebounceHeight = (sbyte)world.GetMapHeight(box._position.X, box._position.Z);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hitches the first free, grounded, untowed box inside the vehicle footprint into the
        /// lowest empty tow slot; at most one box per call.
        /// </summary>
        private static void TryAttachBox(World world, ref VehicleState vehicle)
        {
            for (var i = 0; i < world._boxCount; i++)
            {
                ref var box = ref world._boxes[i];
                if (box._hellmetId != 0 || box._baseId != 0) continue;
                if (!box._isGrounded) continue;
                if (world.IsBoxTowed(box._id)) continue;
                if (MathF.Abs(box._position.Y - vehicle._position.Y) > 2f) continue;
                
                if (!Physics.PointInVehicleFootprint(box._position, vehicle._position, vehicle._rotationBottom, .8f, 1, .4f)) continue;
 
                if (vehicle._towedBoxId0 == 0)
                {
                    vehicle._towedBoxId0 = box._id;
                }
                else
                {
                    vehicle._towedBoxId1 = box._id;
                }

                return;
            }
        }

        // One chain link: the box trails its leader at most `length` away on the XZ ground.
        private static void FollowLeader(World world, ref BoxState box, Vector3 leaderPos, float length)
        {
            // Example: a box 4 units from its leader with length 2.3 is pulled along the same line
            // to 2.3 units away (ratio 0.575); closer boxes keep their XZ position.
            var dx = box._position.X - leaderPos.X;
            var dz = box._position.Z - leaderPos.Z;
            var distSqr  = dx * dx + dz * dz;
            
            if (distSqr > length * length)
            {
                var d  = MathF.Sqrt(distSqr);
                var ratio = length / d;
                box._position.X = leaderPos.X + dx * ratio;
                box._position.Z = leaderPos.Z + dz * ratio;
            }

            // Towed boxes are pinned to terrain with their velocities cleared, then pushed out of
            // any other box they overlap.
            box._position.Y = world.GetMapHeight(box._position.X, box._position.Z) + .5f;
            box._linearVelocity = Vector3.Zero;
            box._externalVelocity = Vector3.Zero;
            
            ResolveTowedBoxVsBoxes(world, ref box);
        }

        /// <summary>
        /// Separates a towed box from other resting boxes by moving it along whichever horizontal
        /// axis needs the smaller correction.
        /// </summary>
        private static void ResolveTowedBoxVsBoxes(World world, ref BoxState box)
        {
            var halfSxA = box._sizeX ? 1 : .5f;
            var halfSyA = box._sizeY ? 1 : .5f;
            var halfSzA = box._sizeZ ? 1 : .5f;

            for (int i = 0; i < world._boxCount; i++)
            {
                var other = world._boxes[i];
                if (other._id == box._id) continue;
                if (other._hellmetId != 0) continue;
                if (world.IsBoxTowed(other._id)) continue;

                float halfSxB = other._sizeX ? 1 : .5f,  halfSyB = other._sizeY ? 1 : .5f,  halfSzB = other._sizeZ ? 1 : .5f;
                // Boxes whose vertical extents do not overlap are ignored.
                if (MathF.Abs(box._position.Y - other._position.Y) >= halfSyA + halfSyB) continue;

                float dx = box._position.X - other._position.X;
                float dz = box._position.Z - other._position.Z;
                float overlapX = (halfSxA + halfSxB) - MathF.Abs(dx);
                float overlapZ = (halfSzA + halfSzB) - MathF.Abs(dz);
                
                if (overlapX <= 0 || overlapZ <= 0) continue;
                
                // Example: overlaps of 0.3 on X and 0.8 on Z push the box 0.3 along X, away from
                // the other box's centre.
                if (overlapX < overlapZ)
                    box._position.X += dx >= 0 ?  overlapX : -overlapX;
                else
                    box._position.Z += dz >= 0 ?  overlapZ : -overlapZ;
            }
        }

        /// <summary>
        /// Moves items, pushes them out of boxes sideways, then either applies gravity or rests
        /// them on terrain plus box height.
        /// </summary>
        private static void SimulateItems(World world, float dt)
        {
            for (var itemIndex = 0; itemIndex < world._itemCount; itemIndex++)
            {
                ref var item = ref world._items[itemIndex];

                item._position += item._linearVelocity * dt;

                for (var boxIndex = 0; boxIndex < world._boxCount; boxIndex++)
                {
                    var box = world._boxes[boxIndex];
                    Vector3 boxSize = new Vector3(box._sizeX ? 2f : 1f, box._sizeY ? 2f : 1f, box._sizeZ ? 2f : 1f);
                    
                    // Items are spheres of radius 0.5 tested against every box, carried ones
                    // included.
                    if (Physics.SphereVsAABB(item._position, .5f, box._position, boxSize / 2, out var normal, out var overlap))
                    {
                        // Only the horizontal part of the push is kept; a purely vertical normal
                        // causes no move, so items can rest on top of boxes.
                        normal.Y = 0;
                        float mag = normal.LengthSquared();

                        if (mag > .000001f)
                        {
                            normal /= MathF.Sqrt(mag);
                            item._position += normal * overlap;
                        }
                    }
                }
                
                if (!item._isGrounded)
                {
                    ApplyGravity(ref item._linearVelocity, dt);
                }
                else
                {
                    // A grounded item stops and its centre is set 0.5 above terrain plus the box
                    // under it, matching the grounded test in BuildSensors.
                    item._linearVelocity = Vector3.Zero;
                    
                    world.IsOnBox(item._position, .1f, out int standingBoxHeight, out _);
                    
                    item._position.Y = world.GetMapHeight(item._position.X, item._position.Z) + standingBoxHeight + .5f;
                }
            }
        }
        
        /// <summary>
        /// Drives a hellmet down a steep tile: it gains downhill speed, loses any uphill walking
        /// speed, moves without wall checks and stays on the terrain.
        /// </summary>
        private static void SimulateSliding(World world, ref HellmetState hellmet, float dt)
        {
            // Accelerate along the slide direction
            Vector3 dir = world.GetSlideDirection(hellmet._position);

            if (dir != Vector3.Zero)
            {
                Vector3 dirXZ = new Vector3(dir.X, 0, dir.Z);
                    
                if (dirXZ.LengthSquared() > .000001f)
                {
                    dirXZ = Vector3.Normalize(dirXZ);
                    // Inject into external: we're gonna flow this velocity
                    const float slideAccel = 25f;
                    
                    // Slide acceleration of 25 units per second squared goes into the external
                    // velocity; at 64 ticks that adds about 0.39 per tick.
                    hellmet._externalVelocity.X += dirXZ.X * slideAccel * dt;
                    hellmet._externalVelocity.Z += dirXZ.Z * slideAccel * dt;

                    // Project linearVelocity onto the slide direction so it gets captured
                    var vXZ = new Vector3(hellmet._linearVelocity.X, 0, hellmet._linearVelocity.Z);
                    var projection = Vector3.Dot(vXZ, dirXZ);
                    
                    // Only the uphill part of walking velocity is removed; walking downhill or
                    // across the slope is kept.
                    if (projection < 0)
                    {
                        hellmet._linearVelocity.X -= dirXZ.X * projection;
                        hellmet._linearVelocity.Z -= dirXZ.Z * projection;
                    }
                }
            }

            // Move without wall checks, keeping external velocity
            TryMoveXZ(world, ref hellmet._position, ref hellmet._linearVelocity, ref hellmet._externalVelocity, hellmet._position.Y, dt, false, false);

            // Snap to terrain
            SnapToGround(world, ref hellmet, 0f);
        }

        /// <summary>
        /// Places the feet on terrain plus the given box height and cancels any downward speed,
        /// leaving upward speed for jumps.
        /// </summary>
        private static void SnapToGround(World world, ref HellmetState hellmet, float boxHeight)
        {
            hellmet._position.Y = world.GetMapHeight(hellmet._position.X, hellmet._position.Z) + boxHeight;
            if (hellmet._linearVelocity.Y < 0) hellmet._linearVelocity.Y = 0;
        }

        /// <summary>
        /// Scales only X and Z, so vertical motion is never damped.
        /// </summary>
        private static void DampExternal(ref Vector3 v, float factor) { v.X *= factor; v.Z *= factor; }

        /// <summary>
        /// Falling uses 40 and rising uses 25 units per second squared; at 64 ticks a falling body
        /// gains 0.625 downward speed per tick.
        /// </summary>
        private static void ApplyGravity(ref Vector3 vel, float dt) => vel.Y -= (vel.Y < 0 ? 40f : 25f) * dt;

        // CIRCLE is the single source of truth for "can I stand here".
        private static bool IsCircleBlocked(World world, Vector3 pos, float footY)
        {
            // Footprint disc of radius 0.75 at the foot height. Ground at or below the feet never
            // blocks; otherwise the position is blocked when any too-steep tile touches the disc.
            const float r = 0.75f;

            int minX = (int)MathF.Floor(pos.X - r);
            int maxX = (int)MathF.Floor(pos.X + r);
            int minZ = (int)MathF.Floor(pos.Z - r);
            int maxZ = (int)MathF.Floor(pos.Z + r);

            // Edge rule: if the tile under your feet is not higher than this foot height, nothing blocks.
            if (world.GetMapHeight(pos.X, pos.Z) <= footY + .000001f) return false;

            // Disc vs every tile in the footprint.
            for (int tx = minX; tx <= maxX; tx++)
            for (int tz = minZ; tz <= maxZ; tz++)
            {
                // Clamping into the tile square gives its nearest point, so the tile counts only
                // when that point is within the radius.
                float px = MathF.Max(tx, MathF.Min(pos.X, tx + 1));     // closest point on the tile
                float pz = MathF.Max(tz, MathF.Min(pos.Z, tz + 1));
                float dx = px - pos.X, dz = pz - pos.Z;
                if (dx * dx + dz * dz > r * r) continue;

                // a steep tile inside the footprint blocks
                if (world.GetIsTooSteep(tx, tz)) return true;
            }
            return false;
        }

        // Move to a footprint-clear spot; move each axis on its own if a diagonal would foul the corner.
        private static void TryMoveXZ(World world, ref Vector3 position, ref Vector3 linearVelocity, ref Vector3 externalVelocity, float footY, float dt, bool killExternalOnBlock = true, bool checkWalls = true)
        {
            // Applies this tick's horizontal move with each axis tested separately, X first and
            // then Z from the updated X, so a blocked diagonal still slides along the free axis.
            float wantX = (linearVelocity.X + externalVelocity.X) * dt;
            float wantZ = (linearVelocity.Z + externalVelocity.Z) * dt;
            // Moves under a millionth of a unit on both axes are skipped.
            if (MathF.Abs(wantX) < .000001f && MathF.Abs(wantZ) < .000001f) return;

            // ground heights no longer gate horizontal movement - only the circle check does
            var next = new Vector3(position.X + wantX, footY, position.Z + wantZ);

            // without wall checks the move is taken as is
            if (!checkWalls)
            {
                // Used by sliding: the full move is taken without circle checks.
                position.X = next.X;
                position.Z = next.Z;
                return;
            }

            if (MathF.Abs(wantX) > .000001f)
            {
                var tryX = new Vector3(position.X + wantX, footY, position.Z);
                if (!IsCircleBlocked(world, tryX, footY))
                {
                    position.X = tryX.X;
                }
                else
                {
                    // A blocked axis stops its velocity; external velocity on that axis is cleared
                    // too unless the caller opts out.
                    linearVelocity.X = 0f;
                    if (killExternalOnBlock) externalVelocity.X = 0f;
                }
            }

            if (MathF.Abs(wantZ) > .000001f)
            {
                var tryZ = new Vector3(position.X, footY, position.Z + wantZ);
                if (!IsCircleBlocked(world, tryZ, footY))
                {
                    position.Z = tryZ.Z;
                }
                else
                {
                    linearVelocity.Z = 0f;
                    if (killExternalOnBlock) externalVelocity.Z = 0f;
                }
            }
        }
    }
}
