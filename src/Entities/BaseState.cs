/*
 * Holds one base's mutable game state as a struct: its hellmets, the box slots on its construction
 * surface, its house, its kill and death counts and the chosen box build order. GetDefault gives a
 * usable start value and Clone makes a deep copy. CreateSnapshot, IsDifferent and
 * ApplyDeltaSnapshot move the networked subset to and from BaseModel. The arrays are references,
 * so plain struct copies share them and see each other's writes, while Clone and CreateSnapshot
 * copy them with ToArray. GetPlacementSlot and GetPlacementSpot walk the same per-order slot
 * sequence, and GetClosestPlacementStandingSpot builds on GetPlacementSlot.
 */
using System;
using System.Linq;
using System.Numerics;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.ECS.Utils;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;

namespace Hellmets.Core.ECS.Entities
{
    public struct BaseState : IEntity
    {
        /// <summary>
        /// Half-size of the square around the construction surface that GetBackoutPosition treats
        /// as inside, and also the distance of the exit points it returns.
        /// </summary>
        public const float BackoutDistance = 2.5f;
        
        #region Public Fields
        /// <summary>
        /// readonly get lets the getter run on readonly instances without a defensive copy of the
        /// struct.
        /// </summary>
        public byte _id { readonly get; set; }
        public PredictionId _predictionId { readonly get; set; }

        /// <summary>
        /// Only the first _hellmetCount entries count in IsDifferent; ApplyDeltaSnapshot keeps this
        /// array's length and pads it with zeros.
        /// </summary>
        public byte[] _hellmetIds;
        /// <summary>
        /// -1 means no active hellmet, as GetDefault sets it.
        /// </summary>
        public sbyte _activeHellmetIndex;
        public byte _hellmetCount;
        /// <summary>
        /// Box ids by slot, with 0 meaning empty. Indices 0 to 3 and 4 to 7 map to the same four
        /// cell offsets through slot % 4. The FullBox order reads up to index 7, so the array needs
        /// eight entries once the surface exists.
        /// </summary>
        public byte[] _slots;
        /// <summary>
        /// Centre that placement spots, standing spots and backout points are measured from; it is
        /// not part of the snapshot.
        /// </summary>
        public ShortVector2 _constructionSurface;
        public bool _isOut;
        /// <summary>
        /// Centre of the house footprint used by GetHouseBounds; it is not part of the snapshot.
        /// </summary>
        public ShortVector2 _baseHousePosition;
        /// <summary>
        /// Above zero means the house stands, as HasStandingHouse reads it.
        /// </summary>
        public short _baseHealth;
        /// <summary>
        /// While true, GetPlacementSlot and GetPlacementSpot return null without reading _slots.
        /// </summary>
        public bool _constructionSurfaceDestroyed;
        public ushort _kills;
        public ushort _deaths;
        /// <summary>
        /// Selects which slots GetPlacementSlot and GetPlacementSpot fill and in what order.
        /// </summary>
        public BoxBuildType _boxOrderType;
        /// <summary>
        /// Kept by Clone but not sent in snapshots.
        /// </summary>
        public int _nextBotOrderTick;
        #endregion

        #region String
        /// <summary>
        /// Lists only the hellmet and slot fields, and both arrays must be non-null, which
        /// GetDefault ensures.
        /// </summary>
        public override string ToString()
        {
            return $"HellmetCount: {_hellmetCount}, " +
                   $"ActiveHellmetIndex: {_activeHellmetIndex}, " + 
                   $"HellmetIds: [{string.Join(",", _hellmetIds)}], " +
                   $"Slots: [{string.Join(",", _slots)}]";
        }
        #endregion

        #region Default State
        /// <summary>
        /// Use this start value instead of default(BaseState), whose arrays are null. Here the
        /// arrays are empty, no hellmet is active and the surface is marked destroyed, so placement
        /// queries return null until a surface is set up and _slots is sized.
        /// </summary>
        public static BaseState GetDefault()
        {
            return new BaseState
            {
                _hellmetCount = 0,
                _activeHellmetIndex = -1,
                _hellmetIds = Array.Empty<byte>(),
                _slots = Array.Empty<byte>(),
                _constructionSurface = ShortVector2.Zero,
                _boxOrderType = BoxBuildType.Free,
                _isOut = true,
                _baseHousePosition = ShortVector2.Zero,
                _baseHealth = 0,
                _constructionSurfaceDestroyed = true
            };
        }
        #endregion

        #region Base Logic
        /// <summary>
        /// Builds an axis-aligned box 4 units wide and deep and 2 units high. The 2D house y
        /// becomes world z and groundHeight becomes the floor. For a house at (10, 20) on ground 0,
        /// min is (8, 0, 18) and max is (12, 2, 22).
        /// </summary>
        public void GetHouseBounds(float groundHeight, out Vector3 min, out Vector3 max)
        {
            var housePosition = new Vector2(_baseHousePosition._x, _baseHousePosition._y);
            var houseHeight = 2;
            var houseSideSize = 2;

            min = new Vector3(housePosition.X - houseSideSize, groundHeight, housePosition.Y - houseSideSize);
            max = new Vector3(housePosition.X + houseSideSize, groundHeight + houseHeight, housePosition.Y + houseSideSize);
        }

        /// <summary>
        /// Zero, which is the default, or any negative health counts as no house.
        /// </summary>
        public bool HasStandingHouse => _baseHealth > 0;
        #endregion

        #region Snapshot
        /// <summary>
        /// Compares only the networked fields against a received model and returns at the first
        /// difference. Hellmet ids are checked up to this instance's _hellmetCount and slots up to
        /// this instance's slot length, so other's arrays must be at least that long. _id and ids
        /// past the count are not compared.
        /// </summary>
        public bool IsDifferent(BaseModel other)
        {
            if (_hellmetCount != other._hellmetCount)
                return true;
            if (_activeHellmetIndex != other._activeHellmetIndex)
                return true;
            if (_baseHealth != other._baseHealth)
                return true;
            if (_constructionSurfaceDestroyed != other._constructionSurfaceDestroyed)
                return true;
            if (_isOut != other._isOut)
                return true;
            if (_kills != other._kills || _deaths != other._deaths)
                return true;
            if (_boxOrderType != other._boxOrderType)
                return true;
            for (var i = 0; i < _hellmetCount; i++)
            {
                if (_hellmetIds[i] != other._hellmetIds[i])
                    return true;
            }
            for (var i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] != other._slots[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clears every slot holding boxId, not only the first one. Slots are bytes, so an id above
        /// 255 matches nothing.
        /// </summary>
        public void RemoveBox(int boxId)
        {
            for (var i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] == boxId)
                    _slots[i] = 0;
            }
        }

        /// <summary>
        /// Copies the networked fields into a new model. ToArray gives the model its own arrays, so
        /// later changes to this state do not reach the snapshot. _predictionId, both positions and
        /// _nextBotOrderTick are not included.
        /// </summary>
        public BaseModel CreateSnapshot()
        {
            return new BaseModel()
            {
                _id = _id,
                _hellmetCount = _hellmetCount,
                _activeHellmetIndex = _activeHellmetIndex,
                _slots = _slots.ToArray(),
                _hellmetIds = _hellmetIds.ToArray(),
                _boxOrderType = _boxOrderType,
                _isOut = _isOut,
                _kills = _kills,
                _deaths = _deaths,
                _baseHealth = _baseHealth,
                _constructionSurfaceDestroyed = _constructionSurfaceDestroyed
            };
        }

        /// <summary>
        /// Overwrites the networked scalars and writes into the existing arrays instead of
        /// replacing them. The array lengths therefore stay this instance's own, and any struct
        /// copies sharing the arrays see the new values.
        /// </summary>
        public void ApplyDeltaSnapshot(BaseModel snapshot)
        {
            _id = snapshot._id;
            _activeHellmetIndex = snapshot._activeHellmetIndex;
            _hellmetCount = snapshot._hellmetCount;
            _boxOrderType = snapshot._boxOrderType;
            _isOut = snapshot._isOut;
            _kills = snapshot._kills;
            _deaths = snapshot._deaths;
            _baseHealth = snapshot._baseHealth;
            _constructionSurfaceDestroyed = snapshot._constructionSurfaceDestroyed;
            
            // Copies snapshot._slots.Length entries, so the snapshot's slot array must not be
            // longer than this one. Entries past that length keep their old values.
            Array.Copy(snapshot._slots, _slots, snapshot._slots.Length);

            // Copies ids up to this array's length and zeroes the rest; extra snapshot ids are
            // dropped. With four local entries and a snapshot of [5, 7], the result is [5, 7, 0,
            // 0].
            for (var i = 0; i < _hellmetIds.Length; i++)
            {
                if (i < snapshot._hellmetIds.Length)
                {
                    _hellmetIds[i] = snapshot._hellmetIds[i];
                }
                else
                {
                    _hellmetIds[i] = 0;
                }
            }
        }
        #endregion

        #region Clone
        /// <summary>
        /// Deep copy: arrays are duplicated with ToArray, so the clone can change without touching
        /// this state. Unlike the snapshot it keeps both positions and _nextBotOrderTick, while
        /// _predictionId is left at its default.
        /// </summary>
        public BaseState Clone()
        {
            return new BaseState
            {
                _id = _id,
                _hellmetCount = _hellmetCount,
                _activeHellmetIndex = _activeHellmetIndex,
                _slots = _slots.ToArray(),
                _hellmetIds = _hellmetIds.ToArray(),
                _constructionSurface = _constructionSurface,
                _boxOrderType = _boxOrderType,
                _isOut = _isOut,
                _kills = _kills,
                _deaths = _deaths,
                _baseHousePosition = _baseHousePosition,
                _baseHealth = _baseHealth,
                _constructionSurfaceDestroyed = _constructionSurfaceDestroyed,
                _nextBotOrderTick = _nextBotOrderTick
            };
        }
        #endregion

        #region Bots
        /// <summary>
        /// Finds where a bot should stand to place into the next empty slot. Returns null with
        /// index -1 when GetPlacementSlot finds none; otherwise index is that slot and
        /// placementSpot is the centre of its cell. The returned spot is whichever is closest to
        /// position among two points just outside the cell, one past it along y and one along x,
        /// and any empty cell next to it on the surface.
        /// </summary>
        public Vector2? GetClosestPlacementStandingSpot(Vector2 position, out Vector2 placementSpot, out int index)
        {
            index = -1;
            placementSpot = Vector2.Zero;
            var slot = GetPlacementSlot();
            if (slot == null)
                return null;

            index = slot.Value;
            var basePosition = new Vector2(_constructionSurface._x, _constructionSurface._y);
            // Slots 0 to 3 and 4 to 7 share cells, so slot 6 uses cell 2.
            var floorCell = slot.Value % 4;

            var preferredOffset = GetFloorCellOffset(floorCell);
            placementSpot = basePosition + preferredOffset;
            // For cell 2, whose offset is (-0.5, -0.5), both signs are -1, which gives candidates
            // at (-0.5, -1.5) and (-1.5, -0.5) from the centre.
            var signX = preferredOffset.X > 0f ? 1f : -1f;
            var signY = preferredOffset.Y > 0f ? 1f : -1f;
            var candidate1 = basePosition + new Vector2(signX * 0.5f, signY * 1.5f);
            var dist1 = Vector2.DistanceSquared(position, candidate1);

            var candidate2 = basePosition + new Vector2(signX * 1.5f, signY * 0.5f);
            var dist2 = Vector2.DistanceSquared(position, candidate2);

            var closestSpot = candidate1;
            var closestDist = dist1;

            // The comparison is strict: on a tie candidate1 is kept, and later cells must be
            // strictly closer to replace it.
            if (dist2 < dist1)
            {
                closestSpot = candidate2;
                closestDist = dist2;
            }

            for (var i = 0; i < 4; i++)
            {
                if (i == floorCell)
                    continue;

                // Only cells whose slot among indices 0 to 3 is empty can be stood on.
                if (_slots[i] != 0)
                    continue;

                var offset = GetFloorCellOffset(i);
                var deltaXAbs = MathF.Abs(offset.X - preferredOffset.X);
                var deltaYAbs = MathF.Abs(offset.Y - preferredOffset.Y);

                // Adjacent cells differ by 1 on exactly one axis, while the diagonal cell differs
                // on both and is skipped. For cell 2, cells 1 and 3 pass and cell 0 does not.
                var isNeighbor = (deltaXAbs > 0.5f) ^ (deltaYAbs > 0.5f);

                if (!isNeighbor)
                    continue;

                var candidatePos = basePosition + offset;
                var candidateDist = Vector2.DistanceSquared(position, candidatePos);

                if (candidateDist < closestDist)
                {
                    closestDist = candidateDist;
                    closestSpot = candidatePos;
                }
            }

            return closestSpot;
        }

        /// <summary>
        /// Offset of a cell's centre from the surface centre, half a unit on each axis. Cell 0 is
        /// (+,+), 1 is (+,-) and 2 is (-,-), and any other value, 3 included, gives (-,+).
        /// </summary>
        internal static Vector2 GetFloorCellOffset(int floorSlot)
        {
            return floorSlot switch
            {
                0 => new Vector2(0.5f, 0.5f),
                1 => new Vector2(0.5f, -0.5f),
                2 => new Vector2(-0.5f, -0.5f),
                _ => new Vector2(-0.5f, 0.5f),
            };
        }
        #endregion

        #region Logic
        /// <summary>
        /// Returns the first empty slot in the fixed sequence of the current order type. Single
        /// tries 2; DoubleFloor tries 2 then 1; DoubleStanding tries 2 then 6; QuadFloor tries 0 to
        /// 3; QuadStanding tries 1, 2, 5, 6; FullBox tries 0 to 7. Null means the surface is
        /// destroyed, every slot in the sequence is taken, or the type, such as Free, has no case.
        /// With QuadStanding, slot 1 filled and slot 2 empty, the result is 2.
        /// </summary>
        public int? GetPlacementSlot()
        {
            if (_constructionSurfaceDestroyed)
                return null;

            var slots = _slots;
            switch (_boxOrderType)
            {
                case BoxBuildType.Single:
                {
                    if (slots[2] == 0)
                        return 2;
                    break;
                }
                case BoxBuildType.DoubleFloor:
                {
                    if (slots[2] == 0)
                        return 2;

                    if (slots[1] == 0)
                        return 1;
                    break;
                }
                case BoxBuildType.DoubleStanding:
                {
                    if (slots[2] == 0)
                        return 2;

                    if (slots[6] == 0)
                        return 6;
                    break;
                }
                case BoxBuildType.QuadFloor:
                {
                    for (var i = 0; i < 4; i++)
                    {
                        if (slots[i] == 0)
                            return i;
                    }

                    break;
                }
                case BoxBuildType.QuadStanding:
                {
                    for (var i = 1; i <= 2; i++)
                    {
                        if (slots[i] == 0)
                            return i;
                    }

                    for (var i = 5; i <= 6; i++)
                    {
                        if (slots[i] == 0)
                            return i;
                    }

                    break;
                }
                case BoxBuildType.FullBox:
                {
                    for (var i = 0; i < 8; i++)
                    {
                        if (slots[i] == 0)
                            return i;
                    }

                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// When position lies strictly inside the square of half-size BackoutDistance around the
        /// surface, sets targetPosition to one of four points that far out on the axes and returns
        /// true. Otherwise it returns false with a zero target. The quadrant picks the two
        /// candidate sides, and the axis offsets decide between them: if |dx| &lt; |dy| the exit is
        /// up or down, else right or left, so ties go sideways.
        /// </summary>
        public bool GetBackoutPosition(Vector2 position, out Vector2 targetPosition)
        {
            targetPosition = Vector2.Zero;

            var basePos = new Vector2(_constructionSurface._x, _constructionSurface._y);
            var up = basePos + BackoutDistance * Vector2.UnitY;
            var right = basePos + BackoutDistance * Vector2.UnitX;
            var down = basePos - BackoutDistance * Vector2.UnitY;
            var left = basePos - BackoutDistance * Vector2.UnitX;

            // Points exactly on the square's edge count as outside. With the surface at (0, 0),
            // position (1, 2) gives up, which is (0, 2.5), and (2, -1) gives right, which is (2.5,
            // 0).
            if (position.X > _constructionSurface._x - BackoutDistance && position.X < _constructionSurface._x + BackoutDistance &&
                position.Y > _constructionSurface._y - BackoutDistance && position.Y < _constructionSurface._y + BackoutDistance)
            {
                if (position.X > _constructionSurface._x && position.Y >= _constructionSurface._y)
                {
                    targetPosition = Math.Abs(position.X - basePos.X) < Math.Abs(position.Y - basePos.Y) ? up : right;
                    return true;
                }

                if (position.X > _constructionSurface._x && position.Y < _constructionSurface._y)
                {
                    targetPosition = Math.Abs(position.X - basePos.X) < Math.Abs(position.Y - basePos.Y) ? down : right;
                    return true;
                }

                if (position.X <= _constructionSurface._x && position.Y < _constructionSurface._y)
                {
                    targetPosition = Math.Abs(position.X - basePos.X) < Math.Abs(position.Y - basePos.Y) ? down : left;
                    return true;
                }

                // Covers the remaining quadrant, the centre lines above and left of the centre, and
                // the centre itself; the branches above take the lines right of and below it.
                targetPosition = Math.Abs(position.X - basePos.X) < Math.Abs(position.Y - basePos.Y) ? up : left;
                return true;
            }

            return false;
        }

        /// <summary>
        /// World position of a slot: BaseMath's local offset for the index added to the given
        /// position.
        /// </summary>
        private Vector2 GetWorldPos(int slot, Vector2 position)
        {
            var localPos = BaseMath.GetLocalPosFromIndex(slot);
            var worldPos = new Vector2(localPos.X, localPos.Y) + new Vector2(position.X, position.Y);
            return worldPos;
        }

        /// <summary>
        /// Uses the same slot sequence and null cases as GetPlacementSlot, but returns the chosen
        /// slot's world position: BaseMath's local offset for the index plus the construction
        /// surface centre. Changing the order in one method and not the other makes them pick
        /// different slots.
        /// </summary>
        public Vector2? GetPlacementSpot(byte hellmetBaseId)
        {
            if (_constructionSurfaceDestroyed)
                return null;

            var slots = _slots;
            switch (_boxOrderType)
            {
                case BoxBuildType.Single:
                    if (slots[2] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(2);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x, _constructionSurface._y);
                    }

                    break;
                case BoxBuildType.DoubleFloor:
                    if (slots[2] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(2);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x, _constructionSurface._y);
                    }

                    if (slots[1] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(1);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    break;
                case BoxBuildType.DoubleStanding:
                    if (slots[2] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(2);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    if (slots[6] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(6);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    break;
                case BoxBuildType.QuadFloor:
                    // The if is the loop body, so the method returns at the first empty slot among
                    // 0 to 3.
                    for (var i = 0; i < 4; i++)
                        if (slots[i] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(i);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    break;
                case BoxBuildType.QuadStanding:
                    for (var i = 1; i <= 2; i++)
                        if (slots[i] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(i);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    for (var i = 5; i <= 6; i++)
                        if (slots[i] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(i);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    break;
                case BoxBuildType.FullBox:
                    for (var i = 0; i < 8; i++)
                        if (slots[i] == 0)
                    {
                        var localPos = BaseMath.GetLocalPosFromIndex(i);
                        return new Vector2(localPos.X, localPos.Y) + new Vector2(_constructionSurface._x,
                            _constructionSurface._y);
                    }

                    break;
            }

            return null;
        } 
        #endregion
    }
}
