/*
 * Converts the game's networked state and player input to and from byte buffers through extension
 * methods on NetBufferWriter and NetBufferReader. Each Write method has a Read partner that must
 * consume the same fields in the same order, so a layout change on one side needs the same change
 * on the other. Shared low-level encoders quantize floats: positions and velocities into 16-bit
 * fixed point over ±160 units, yaw into one byte, degree angles into a ushort, and inputs in [-1,
 * 1] into a signed byte. Box, vehicle and hellmet writers first emit a presence-flag byte and then
 * only the optional fields whose bit is set; the readers restore defaults for cleared bits.
 * WriteReconcileData and ReadReconcileData frame a whole snapshot as ten count bytes followed by
 * every section in fixed order, while WriteReplicateData and ReadReplicateData carry one client
 * Intent.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Hellmets.Core.ECS.Extensions;
using Hellmets.Core.ECS.MathTypes;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Networking.Types.Types.SnapshotTemplates;


namespace Hellmets.Core.Serialization;

/// <summary>
/// Holds no mutable state: every member is a constant or a static method, so the encoders can be
/// called from anywhere as long as writer and reader are passed by ref and advance together.
/// </summary>
public static class NetworkExtensions
{
    /// <summary>
    /// Inputs to WritePackedFloat outside this range are clamped, so a coordinate of 200 is sent as
    /// 32767 and reads back as exactly 160.
    /// </summary>
    private const float PackedFloatRange = 160f;

    // Signed int16 has 32,767 positive steps across +-160 units. This costs
    // 0.00488f units worst-case rounding, but preserves far more long-range
    // movement precision than signed sbyte encoding.
    private const float PackedFloatScale = 32767f / PackedFloatRange;

    // Transmitted thresholds derived from the resolution of each wire format,
    // not a chosen gameplay tolerance.
    public const float UnitFloatEpsilon = 0.5f / 127f;
    /// <summary>
    /// Half of one yaw step: a byte splits a full turn into 256 steps of 2π/256, so this is the
    /// largest error rounding can add.
    /// </summary>
    public const float YawEpsilon = MathF.PI / 256f;
    /// <summary>
    /// One whole step of the ushort degree encoding, 360/65536 ≈ 0.0055 degrees.
    /// </summary>
    public const float AngleDegreesEpsilon = 360f / 65536f;

    /// <summary>
    /// Presence bits for the optional box fields; bits 5 to 7 of the box flag byte are never set.
    /// </summary>
    const byte BoxHasBaseId = 1 << 0;
    const byte BoxHasHellmetId = 1 << 1;
    const byte BoxHasLinearVelocity = 1 << 2;
    const byte BoxHasExternalVelocity = 1 << 3;
    const byte BoxHasRebounceHeight = 1 << 4;
    /// <summary>
    /// Sentinel meaning no rebounce height; it is what ReadBoxModel fills in whenever
    /// BoxHasRebounceHeight is clear, so the sentinel itself never travels on the wire.
    /// </summary>
    const sbyte BoxRebounceNone = -1;

    /// <summary>
    /// Squared length, so vectors shorter than 0.01 units count as zero and their optional field is
    /// left out of the stream.
    /// </summary>
    const float ZeroVectorThresholdSquared = 0.0001f;

    /// <summary>
    /// Stored in the top bit of the item type byte rather than in a separate flag byte, which
    /// leaves seven bits for the item type.
    /// </summary>
    const byte ItemHasLinearVelocity = 1 << 7;

    /// <summary>
    /// Presence bits for optional vehicle fields; bit 7 is unused.
    /// </summary>
    const byte VehicleHasDriver = 1 << 0;
    const byte VehicleHasTowedBox0 = 1 << 1;
    const byte VehicleHasTowedBox1 = 1 << 2;
    const byte VehicleHasThrottle = 1 << 3;
    const byte VehicleHasSteering = 1 << 4;
    const byte VehicleHasTurretInput = 1 << 5;
    const byte VehicleHasGunInput = 1 << 6;

    /// <summary>
    /// All eight hellmet bits are in use; the last two are plain booleans with no payload behind
    /// them.
    /// </summary>
    const byte HellmetHasLinearVelocity = 1 << 0;
    const byte HellmetHasExternalVelocity = 1 << 1;
    const byte HellmetHasCarryingBox = 1 << 2;
    const byte HellmetHasVehicle = 1 << 3;
    const byte HellmetHasAmmo = 1 << 4;
    const byte HellmetHasCustomMaxHealth = 1 << 5;
    const byte HellmetIsCrushed = 1 << 6;
    const byte HellmetIsSuper = 1 << 7;
    /// <summary>
    /// A hellmet whose max health equals this value has no max-health byte written, and the reader
    /// substitutes it back.
    /// </summary>
    const byte HellmetDefaultMaxHealth = 100;

    /// <summary>
    /// Reads two full 32-bit floats with no zero snapping, unlike ReadVector3 and
    /// ReadVector3Packed.
    /// </summary>
    public static Vector2 ReadVector2(this ref NetBufferReader reader)
    {
        return new Vector2(
            reader.ReadFloat(),
            reader.ReadFloat());
    }

    public static void WriteVector2(this ref NetBufferWriter writer, Vector2 data)
    {
        writer.WriteFloat(data.X);
        writer.WriteFloat(data.Y);
    }

    public static void WriteIntVector2(this ref NetBufferWriter writer, IntVector2 data)
    {
        writer.WriteInt(data._x);
        writer.WriteInt(data._y);
    }

    public static void WriteSByteVector2(this ref NetBufferWriter writer, SByteVector2 data)
    {
        writer.WriteSByte(data._x);
        writer.WriteSByte(data._y);
    }

    public static void WriteShortVector2(this ref NetBufferWriter writer, ShortVector2 data)
    {
        writer.WriteShort(data._x);
        writer.WriteShort(data._y);
    }

    public static IntVector2 ReadIntVector2(this ref NetBufferReader reader)
    {
        return new IntVector2(
            reader.ReadInt(),
            reader.ReadInt());
    }

    public static SByteVector2 ReadSByteVector2(this ref NetBufferReader reader)
    {
        return new SByteVector2(
            reader.ReadSByte(),
            reader.ReadSByte());
    }

    public static ShortVector2 ReadShortVector2(this ref NetBufferReader reader)
    {
        return new ShortVector2(
            reader.ReadShort(),
            reader.ReadShort());
    }

    /// <summary>
    /// Puts v1 in the high nibble and v2 in the low nibble; for example v1 = 3, v2 = 10 gives 0x3A
    /// = 58.
    /// </summary>
    public static void WriteBytePacked(this ref NetBufferWriter writer, int v1, int v2)
    {
        // Caller guarantees 0 <= v1, v2 <= 15
        byte packed = (byte)((v1 << 4) | v2);
        writer.WriteByte(packed);
    }

    /// <summary>
    /// Reverses WriteBytePacked: 58 splits into (58 &gt;&gt; 4) &amp; 0x0F = 3 and 58 &amp; 0x0F =
    /// 10.
    /// </summary>
    public static (int, int) ReadBytePacked(this ref NetBufferReader reader)
    {
        byte packed = reader.ReadByte();
        // Unpack: first 4 bits (v1), last 4 bits (v2)
        int v1 = (packed >> 4) & 0x0F;
        int v2 = packed & 0x0F;
        return (v1, v2);
    }

    /// <summary>
    /// Reads three 16-bit components (six bytes). Results with squared length under 0.001, roughly
    /// length 0.0316, snap to Vector3Extensions.Zero. That limit is larger than the IsZero limit
    /// used by writers: a velocity of length 0.02 has squared length 0.0004, so its field is
    /// written, yet it still reads back as zero.
    /// </summary>
    public static Vector3 ReadVector3Packed(this ref NetBufferReader reader)
    {
        Vector3 result = new Vector3(
            ReadPackedFloat(ref reader),
            ReadPackedFloat(ref reader),
            ReadPackedFloat(ref reader));

        if (result.LengthSquared() < 0.001f)
            return Vector3Extensions.Zero;

        return result;
    }

    /// <summary>
    /// Same zero snapping as ReadVector3Packed, applied to three full floats (twelve bytes) read in
    /// X, Y, Z order.
    /// </summary>
    public static Vector3 ReadVector3(this ref NetBufferReader reader)
    {
        Vector3 result = new Vector3(
            reader.ReadFloat(),
            reader.ReadFloat(),
            reader.ReadFloat());

        if (result.LengthSquared() < 0.001f)
            return Vector3Extensions.Zero;

        return result;
    }

    /// <summary>
    /// Writes X, Y, Z as three packed shorts, six bytes in total, and each component is clamped to
    /// ±160 on its own.
    /// </summary>
    public static void WriteVector3Packed(this ref NetBufferWriter writer, Vector3 data)
    {
        WritePackedFloat(ref writer, data.X);
        WritePackedFloat(ref writer, data.Y);
        WritePackedFloat(ref writer, data.Z);
    }

    public static void WriteVector3(this ref NetBufferWriter writer, Vector3 data)
    {
        writer.WriteFloat(data.X);
        writer.WriteFloat(data.Y);
        writer.WriteFloat(data.Z);
    }

    /// <summary>
    /// Takes loose components instead of a Vector3 and produces the same six bytes as the Vector3
    /// overload.
    /// </summary>
    public static void WriteVector3Packed(
        this ref NetBufferWriter writer,
        float x,
        float y,
        float z)
    {
        WritePackedFloat(ref writer, x);
        WritePackedFloat(ref writer, y);
        WritePackedFloat(ref writer, z);
    }

    /// <summary>
    /// Clamps, scales by about 204.79, and the cast to short truncates toward zero. For example,
    /// 1.5 becomes 307.19, which is sent as 307 and reads back as about 1.4991. Clamping first
    /// keeps the product inside the short range.
    /// </summary>
    public static void WritePackedFloat(this ref NetBufferWriter writer, float value)
    {
        value = Math.Clamp(value, -PackedFloatRange, PackedFloatRange);
        writer.WriteShort((short)(value * PackedFloatScale));
    }

    /// <summary>
    /// Division by the same scale inverts WritePackedFloat. The stored short can be as low as
    /// -32767 after clamping, so results lie in [-160, 160].
    /// </summary>
    public static float ReadPackedFloat(this ref NetBufferReader reader)
    {
        return reader.ReadShort() / PackedFloatScale;
    }

    /// <summary>
    /// Reduces yaw to a fraction of a turn in [0, 1) and rounds to 256 steps. For example, -π/2
    /// gives -0.25, which minus floor(-0.25) = -1 becomes 0.75 and encodes as 192. A fraction that
    /// rounds to 256 is masked by &amp; 0xff to 0, so near-full turns wrap to zero.
    /// </summary>
    public static void WriteYaw(this ref NetBufferWriter writer, float yaw)
    {
        float repeatedTurns = yaw / (MathF.PI * 2f);
        repeatedTurns -= MathF.Floor(repeatedTurns);
        byte encoded = (byte)((int)MathF.Round(repeatedTurns * 256f) & 0xff);
        writer.WriteByte(encoded);
    }

    /// <summary>
    /// Maps the byte back to [0, 2π) and then folds anything above π into the negative half, so
    /// results fall in (-π, π]. For example, 192 gives 1.5π, which becomes -0.5π.
    /// </summary>
    public static float ReadYaw(this ref NetBufferReader reader)
    {
        float yaw = reader.ReadByte() / 256f * (MathF.PI * 2f);

        return yaw > MathF.PI ? yaw - MathF.PI * 2f : yaw;
    }

    /// <summary>
    /// Scales by 127, rounds and clamps to ±127, so -128 is never written. For example, 0.5 gives
    /// 63.5, which MathF.Round takes to the even value 64; -1.2 gives -152.4, which clamps to -127.
    /// </summary>
    public static void WriteUnitFloat(this ref NetBufferWriter writer, float value)
    {
        writer.WriteSByte((sbyte)Math.Clamp(MathF.Round(value * sbyte.MaxValue),
            -sbyte.MaxValue,
            sbyte.MaxValue));
    }

    /// <summary>
    /// Dividing by 127 gives values in [-1, 1] when the byte came from WriteUnitFloat; 64 reads
    /// back as about 0.504.
    /// </summary>
    public static float ReadUnitFloat(this ref NetBufferReader reader)
    {
        return reader.ReadSByte() / (float)sbyte.MaxValue;
    }

    /// <summary>
    /// Same wrapping as WriteYaw, but with 65536 steps per turn. For example, -90 degrees becomes
    /// 0.75 of a turn and encodes as 49152, which reads back as 270.
    /// </summary>
    public static void WriteAngleDegrees(this ref NetBufferWriter writer, float degrees)
    {
        float repeatedTurns = degrees / 360f;
        repeatedTurns -= MathF.Floor(repeatedTurns);
        ushort encoded = (ushort)((int)MathF.Round(repeatedTurns * 65536f) & 0xffff);
        writer.WriteUShort(encoded);
    }

    /// <summary>
    /// Always returns a value in [0, 360), so negative angles come back as their positive
    /// equivalent.
    /// </summary>
    public static float ReadAngleDegrees(this ref NetBufferReader reader)
    {
        return reader.ReadUShort() / 65536f * 360f;
    }

    /// <summary>
    /// Decides whether an optional vector field is written at all; a vector that fails this test is
    /// skipped and the reader substitutes Vector3.Zero.
    /// </summary>
    private static bool IsZero(Vector3 value)
    {
        return value.LengthSquared() < ZeroVectorThresholdSquared;
    }

    /// <summary>
    /// Layout: id, presence flags, packed flags/build type, position, then the optional fields in
    /// bit order. An id of zero for base or hellmet, a near-zero velocity and a rebounce of -1 are
    /// all omitted. The combined byte keeps only three bits of each part; for example, flags 0b101
    /// with build type 2 give 5 | (2 &lt;&lt; 3) = 21.
    /// </summary>
    public static void WriteBoxModel(this ref NetBufferWriter writer, BoxModel data)
    {
        byte flags = 0;
        if (data._baseId != 0)
            flags |= BoxHasBaseId;
        if (data._hellmetId != 0)
            flags |= BoxHasHellmetId;
        if (!IsZero(data._linearVelocity))
            flags |= BoxHasLinearVelocity;
        if (!IsZero(data._externalVelocity))
            flags |= BoxHasExternalVelocity;
        if (data._maxRebounceHeight != BoxRebounceNone)
            flags |= BoxHasRebounceHeight;

        writer.WriteByte(data._id);
        writer.WriteByte(flags);
        // Low 3 bits: box flags. Bits 3-5: boxBuildType.
        writer.WriteByte((byte)((data._flags & 0b111) | ((int)data._boxBuildType << 3)));
        WriteVector3Packed(ref writer, data._position);

        // These optional fields must follow the order of their flag bits, because ReadBoxModel
        // reads them in exactly this sequence.
        if ((flags & BoxHasBaseId) != 0)
            writer.WriteByte(data._baseId);
        if ((flags & BoxHasHellmetId) != 0)
            writer.WriteByte(data._hellmetId);
        if ((flags & BoxHasLinearVelocity) != 0)
            WriteVector3Packed(ref writer, data._linearVelocity);
        if ((flags & BoxHasExternalVelocity) != 0)
            WriteVector3Packed(ref writer, data._externalVelocity);
        if ((flags & BoxHasRebounceHeight) != 0)
            writer.WriteSByte(data._maxRebounceHeight);
    }

    /// <summary>
    /// Reads in the same order WriteBoxModel writes. The readers fill any field whose presence bit
    /// is clear with zero or the -1 rebounce sentinel, so those defaults round-trip without costing
    /// bytes.
    /// </summary>
    public static BoxModel ReadBoxModel(this ref NetBufferReader reader)
    {
        BoxModel data = default;

        data._id = reader.ReadByte();
        byte flags = reader.ReadByte();
        byte boxFlags = reader.ReadByte();
        data._flags = (byte)(boxFlags & 0b111);
        // Only three bits are available for the build type, so it decodes to a value in 0 to 7; 21
        // gives (21 >> 3) & 7 = 2.
        data._boxBuildType = (BoxBuildType)((boxFlags >> 3) & 0b111);
        data._position = ReadVector3Packed(ref reader);
        data._baseId = (flags & BoxHasBaseId) != 0 ? reader.ReadByte() : (byte)0;
        data._hellmetId = (flags & BoxHasHellmetId) != 0 ? reader.ReadByte() : (byte)0;
        data._linearVelocity = (flags & BoxHasLinearVelocity) != 0
            ? ReadVector3Packed(ref reader)
            : Vector3.Zero;
        data._externalVelocity = (flags & BoxHasExternalVelocity) != 0
            ? ReadVector3Packed(ref reader)
            : Vector3.Zero;
        data._maxRebounceHeight = (flags & BoxHasRebounceHeight) != 0
            ? reader.ReadSByte()
            : BoxRebounceNone;

        return data;
    }

    /// <summary>
    /// Writes id, type byte and position, then the velocity only when it is not near zero; an item
    /// at rest costs eight bytes.
    /// </summary>
    public static void WriteItemModel(this ref NetBufferWriter writer, ItemModel data)
    {
        bool hasLinearVelocity = !IsZero(data._linearVelocity);

        writer.WriteByte(data._id);
        // The item type must fit in seven bits. Bit 7 is ORed on top of it, so a type of 127 or
        // more would collide with the velocity flag.
        writer.WriteByte((byte)((byte)data._itemType |
                                (hasLinearVelocity ? ItemHasLinearVelocity : 0)));
        WriteVector3Packed(ref writer, data._position);

        if (hasLinearVelocity)
            WriteVector3Packed(ref writer, data._linearVelocity);
    }

    /// <summary>
    /// Masks off bit 7 to recover the item type, and reads a velocity only when that bit is set.
    /// </summary>
    public static ItemModel ReadItemModel(this ref NetBufferReader reader)
    {
        ItemModel data = new()
        {
            _id = reader.ReadByte()
        };

        byte itemFlags = reader.ReadByte();
        data._itemType = (ItemType)(itemFlags & 0b0111_1111);
        data._position = ReadVector3Packed(ref reader);
        data._linearVelocity = (itemFlags & ItemHasLinearVelocity) != 0
            ? ReadVector3Packed(ref reader)
            : Vector3.Zero;

        return data;
    }

    /// <summary>
    /// Fixed part: id, flags, type, position and three ushort angles plus the health short. The
    /// driver, towed boxes and the four control inputs follow only when they are non-zero.
    /// </summary>
    public static void WriteVehicleModel(
        this ref NetBufferWriter writer,
        VehicleModel vehicleState)
    {
        byte flags = 0;
        if (vehicleState._hellmetId != 0) flags |= VehicleHasDriver;
        if (vehicleState._towedBoxId0 != 0) flags |= VehicleHasTowedBox0;
        if (vehicleState._towedBoxId1 != 0) flags |= VehicleHasTowedBox1;
        // Inputs within half a signed-byte step of zero would round to 0 in WriteUnitFloat anyway,
        // so they are dropped and read back as 0. For example, a throttle of 0.003 is not sent.
        if (MathF.Abs(vehicleState._throttle) > UnitFloatEpsilon)
            flags |= VehicleHasThrottle;
        if (MathF.Abs(vehicleState._steering) > UnitFloatEpsilon)
            flags |= VehicleHasSteering;
        if (MathF.Abs(vehicleState._turretInput) > UnitFloatEpsilon)
            flags |= VehicleHasTurretInput;
        if (MathF.Abs(vehicleState._gunInput) > UnitFloatEpsilon)
            flags |= VehicleHasGunInput;

        writer.WriteByte(vehicleState._id);
        writer.WriteByte(flags);
        writer.WriteByte((byte)vehicleState._type);
        WriteVector3Packed(ref writer, vehicleState._position);
        // Each rotation is wrapped into [0, 360) by the degree encoder, so negative angles read
        // back as their positive equivalents.
        WriteAngleDegrees(ref writer, vehicleState._rotationBottom);
        WriteAngleDegrees(ref writer, vehicleState._rotationTop.X);
        WriteAngleDegrees(ref writer, vehicleState._rotationTop.Y);
        // Health is sent as a raw 16-bit value with no clamping or scaling.
        writer.WriteShort(vehicleState._health);

        if ((flags & VehicleHasDriver) != 0)
            writer.WriteByte(vehicleState._hellmetId);
        if ((flags & VehicleHasTowedBox0) != 0)
            writer.WriteByte(vehicleState._towedBoxId0);
        if ((flags & VehicleHasTowedBox1) != 0)
            writer.WriteByte(vehicleState._towedBoxId1);
        if ((flags & VehicleHasThrottle) != 0)
            WriteUnitFloat(ref writer, vehicleState._throttle);
        if ((flags & VehicleHasSteering) != 0)
            WriteUnitFloat(ref writer, vehicleState._steering);
        if ((flags & VehicleHasTurretInput) != 0)
            WriteUnitFloat(ref writer, vehicleState._turretInput);
        if ((flags & VehicleHasGunInput) != 0)
            WriteUnitFloat(ref writer, vehicleState._gunInput);
    }

    /// <summary>
    /// Consumes the fields in the same order WriteVehicleModel emits them. Missing ids read as 0
    /// and missing inputs as 0f, matching the values the writer skipped.
    /// </summary>
    public static VehicleModel ReadVehicleModel(this ref NetBufferReader reader)
    {
        byte id = reader.ReadByte();
        byte flags = reader.ReadByte();
        VehicleType type = (VehicleType)reader.ReadByte();
        Vector3 position = ReadVector3Packed(ref reader);
        float rotationBottom = ReadAngleDegrees(ref reader);
        Vector2 rotationTop = new Vector2(
            ReadAngleDegrees(ref reader),
            ReadAngleDegrees(ref reader));
        short health = reader.ReadShort();
        byte hellmetId = (flags & VehicleHasDriver) != 0
            ? reader.ReadByte() : (byte)0;
        byte towedBoxId0 = (flags & VehicleHasTowedBox0) != 0
            ? reader.ReadByte() : (byte)0;
        byte towedBoxId1 = (flags & VehicleHasTowedBox1) != 0
            ? reader.ReadByte() : (byte)0;
        float throttle = (flags & VehicleHasThrottle) != 0
            ? reader.ReadUnitFloat() : 0f;
        float steering = (flags & VehicleHasSteering) != 0
            ? reader.ReadUnitFloat() : 0f;
        float turretInput = (flags & VehicleHasTurretInput) != 0
            ? reader.ReadUnitFloat() : 0f;
        float gunInput = (flags & VehicleHasGunInput) != 0
            ? reader.ReadUnitFloat() : 0f;

        return new VehicleModel
        {
            _id = id,
            _position = position,
            _rotationBottom = rotationBottom,
            _rotationTop = rotationTop,
            _hellmetId = hellmetId,
            _throttle = throttle,
            _steering = steering,
            _turretInput = turretInput,
            _gunInput = gunInput,
            _health = health,
            _towedBoxId0 = towedBoxId0,
            _towedBoxId1 = towedBoxId1,
            _type = type,
        };
    }

    /// <summary>
    /// Always ten bytes: id, six-byte packed position, owner and a health short. There are no
    /// optional fields, so no flag byte is needed.
    /// </summary>
    public static void WriteTowerModel(this ref NetBufferWriter writer, TowerModel towerModel)
    {
        writer.WriteByte(towerModel._id);
        WriteVector3Packed(ref writer, towerModel._position);
        writer.WriteByte(towerModel._ownerId);
        writer.WriteShort(towerModel._health);
    }

    public static TowerModel ReadTowerModel(this ref NetBufferReader reader)
    {
        byte id = reader.ReadByte();
        Vector3 position = ReadVector3Packed(ref reader);
        byte ownerId = reader.ReadByte();
        short health = reader.ReadShort();

        return new TowerModel
        {
            _id = id,
            _position = position,
            _ownerId = ownerId,
            _health = health,
        };
    }

    /// <summary>
    /// Always eighteen bytes. Velocity is written even when zero, and the prediction id takes four
    /// bytes.
    /// </summary>
    public static void WriteProjectileModel(
        this ref NetBufferWriter writer,
        ProjectileModel projectileState)
    {
        writer.WriteByte(projectileState._id);
        WriteVector3Packed(ref writer, projectileState._position);
        WriteVector3Packed(ref writer, projectileState._linearVelocity);
        WritePredictionId(ref writer, projectileState._predictionId);
        // The projectile type is limited to seven bits so that bit 7 can carry the owner's super
        // state.
        byte projectileTypeByte = (byte)((byte)projectileState._projectileType & 0b0111_1111);
        if (projectileState._ownerIsSuper) projectileTypeByte |= 0b1000_0000;
        writer.WriteByte(projectileTypeByte);
    }

    /// <summary>
    /// Splits the last byte back into the seven-bit projectile type and the super flag written in
    /// bit 7.
    /// </summary>
    public static ProjectileModel ReadProjectileModel(this ref NetBufferReader reader)
    {
        byte id = reader.ReadByte();
        Vector3 position = ReadVector3Packed(ref reader);
        Vector3 linearVelocity = ReadVector3Packed(ref reader);
        PredictionId predictionId = reader.ReadPredictionId();
        byte projectileTypeByte = reader.ReadByte();
        return new ProjectileModel
        {
            _id = id,
            _position = position,
            _linearVelocity = linearVelocity,
            _predictionId = predictionId,
            _projectileType = (ProjectileType)(projectileTypeByte & 0b0111_1111),
            _ownerIsSuper = (projectileTypeByte & 0b1000_0000) != 0,
        };
    }

    /// <summary>
    /// Flag bits mark the optional velocities, carried box, vehicle, ammo and non-default max
    /// health. The crushed and super booleans live entirely in the flag byte.
    /// </summary>
    public static void WriteHellmetModel(this ref NetBufferWriter writer, HellmetModel hellmetState)
    {
        byte flags = 0;
        if (!IsZero(hellmetState._linearVelocity)) flags |= HellmetHasLinearVelocity;
        if (!IsZero(hellmetState._externalVelocity)) flags |= HellmetHasExternalVelocity;
        if (hellmetState._carryingBoxId != 0) flags |= HellmetHasCarryingBox;
        if (hellmetState._vehicleId != 0) flags |= HellmetHasVehicle;
        if (hellmetState._ammo != 0) flags |= HellmetHasAmmo;
        if (hellmetState._maxHealth != HellmetDefaultMaxHealth)
            flags |= HellmetHasCustomMaxHealth;
        if (hellmetState._isCrushed) flags |= HellmetIsCrushed;
        if (hellmetState._isSuper) flags |= HellmetIsSuper;

        writer.WriteByte(hellmetState._id);
        writer.WriteByte(flags);
        // Base id and weapon type share a byte, four bits each, so both must stay below 16. For
        // example, base 3 with weapon 2 gives 3 | (2 << 4) = 0x23.
        writer.WriteByte((byte)((hellmetState._baseId & 0b1111) |
                                ((byte)hellmetState._weaponType & 0b1111) << 4));
        writer.WriteByte(hellmetState._health);
        WriteVector3Packed(ref writer, hellmetState._position);
        // Yaw is written as one byte, so it reads back quantized to 1/256 of a turn and folded
        // into (-π, π].
        WriteYaw(ref writer, hellmetState._yaw);

        if ((flags & HellmetHasLinearVelocity) != 0)
            WriteVector3Packed(ref writer, hellmetState._linearVelocity);
        if ((flags & HellmetHasExternalVelocity) != 0)
            WriteVector3Packed(ref writer, hellmetState._externalVelocity);
        if ((flags & HellmetHasCarryingBox) != 0)
            writer.WriteByte(hellmetState._carryingBoxId);
        if ((flags & HellmetHasVehicle) != 0)
            writer.WriteByte(hellmetState._vehicleId);
        if ((flags & HellmetHasAmmo) != 0)
            writer.WriteByte(hellmetState._ammo);
        if ((flags & HellmetHasCustomMaxHealth) != 0)
            writer.WriteByte(hellmetState._maxHealth);
    }

    /// <summary>
    /// Reads in the writer's order. Cleared flags produce zero velocities and ids, zero ammo, and
    /// max health 100.
    /// </summary>
    public static HellmetModel ReadHellmetModel(this ref NetBufferReader reader)
    {
        byte id = reader.ReadByte();
        byte flags = reader.ReadByte();
        byte baseAndWeapon = reader.ReadByte();
        byte baseId = (byte)(baseAndWeapon & 0b1111);
        // The high nibble holds the weapon type and the low nibble holds the base id; 0x23 decodes
        // to base 3 and weapon 2.
        WeaponType weaponType = (WeaponType)((baseAndWeapon >> 4) & 0b1111);
        byte health = reader.ReadByte();
        Vector3 position = ReadVector3Packed(ref reader);
        float yaw = ReadYaw(ref reader);
        Vector3 linearVelocity = (flags & HellmetHasLinearVelocity) != 0
            ? ReadVector3Packed(ref reader) : Vector3.Zero;
        Vector3 externalVelocity = (flags & HellmetHasExternalVelocity) != 0
            ? ReadVector3Packed(ref reader) : Vector3.Zero;
        byte carryingBoxId = (flags & HellmetHasCarryingBox) != 0
            ? reader.ReadByte() : (byte)0;
        byte vehicleId = (flags & HellmetHasVehicle) != 0
            ? reader.ReadByte() : (byte)0;
        byte ammo = (flags & HellmetHasAmmo) != 0 ? reader.ReadByte() : (byte)0;
        byte maxHealth = (flags & HellmetHasCustomMaxHealth) != 0
            ? reader.ReadByte() : HellmetDefaultMaxHealth;

        return new HellmetModel
        {
            _id = id,
            _baseId = baseId,
            _position = position,
            _yaw = yaw,
            _linearVelocity = linearVelocity,
            _carryingBoxId = carryingBoxId,
            _ammo = ammo,
            _health = health,
            _maxHealth = maxHealth,
            _weaponType = weaponType,
            _externalVelocity = externalVelocity,
            _vehicleId = vehicleId,
            _isCrushed = (flags & HellmetIsCrushed) != 0,
            _isSuper = (flags & HellmetIsSuper) != 0,
        };
    }

    /// <summary>
    /// Writes id, packed count/index/state byte, box order, kills, deaths, base health, the hellmet
    /// ids and eight slot bytes. An active index of -1 (no active hellmet) is masked by &amp; 0b111
    /// to 7, which ReadBaseModel maps back to -1.
    /// </summary>
    public static void WriteBaseModel(this ref NetBufferWriter writer, BaseModel data)
    {
        writer.WriteByte(data._id);
        // Low 3 bits: hellmet count. Bits 3-5: activeHellmetIndex (7 means none).
        // Bit 6: construction surface destroyed. Bit 7: base is out.
        writer.WriteByte((byte)((data._hellmetCount & 0b111) |
                                ((data._activeHellmetIndex & 0b111) << 3) |
                                (data._constructionSurfaceDestroyed ? 0b0100_0000 : 0) |
                                (data._isOut ? 0b1000_0000 : 0)));
        writer.WriteByte((byte)data._boxOrderType);
        writer.WriteUShort(data._kills);
        writer.WriteUShort(data._deaths);
        writer.WriteShort(data._baseHealth);

        // This loop writes the full _hellmetCount, while the packed byte keeps only its low three
        // bits. The count must therefore be at most 7, or the reader will consume a different
        // number of id bytes.
        for (int i = 0; i < data._hellmetCount; i++)
            writer.WriteByte(data._hellmetIds[i]);

        // Exactly eight slot bytes are always written, so _slots must hold at least eight entries.
        for (int i = 0; i < 8; i++)
            writer.WriteByte(data._slots[i]);
    }

    /// <summary>
    /// Origin, direction and length use the packed float encoding, so the length is clamped to 160
    /// units. The owner and hit flag share one byte, followed by pellet count, surface-hit byte and
    /// source vehicle.
    /// </summary>
    public static void WriteHitScanEvent(
        this ref NetBufferWriter writer,
        HitScanEvent data)
    {
        WriteVector3Packed(ref writer, data._origin);
        WriteVector3Packed(ref writer, data._direction);
        WritePackedFloat(ref writer, data._length);
        // The owner id keeps seven bits and the hit flag takes bit 7; owner 5 with a hit gives 5 |
        // 128 = 133. A missing owner is written as 0.
        writer.WriteByte((byte)((data._ownerId ?? 0) & 0x7F | (data._isHit ? 1 << 7 : 0)));
        writer.WriteByte(data._pelletCount);
        writer.WriteByte((byte)(data._isSurfaceHit ? 1 : 0));
        writer.WriteByte(data._sourceVehicleId);
    }

    /// <summary>
    /// A null owner is written as 0. The reader turns 0 back into null, so an owner id of 0 cannot
    /// be told apart from no owner.
    /// </summary>
    public static void WriteMeleeEvent(this ref NetBufferWriter writer, MeleeEvent data)
    {
        writer.WriteByte(data._hellmetId);
        writer.WriteByte(data._ownerId ?? 0);
    }

    /// <summary>
    /// The game-over flag is sent as a whole byte, 1 or 0.
    /// </summary>
    public static void WriteLostEvent(this ref NetBufferWriter writer, LostEvent data)
    {
        writer.WriteByte(data._playerId);
        writer.WriteByte((byte)(data._gameOver ? 1 : 0));
    }

    /// <summary>
    /// Any non-zero second byte reads as game over.
    /// </summary>
    public static LostEvent ReadLostEvent(this ref NetBufferReader reader)
    {
        return new LostEvent
        {
            _playerId = reader.ReadByte(),
            _gameOver = reader.ReadByte() != 0,
        };
    }

    public static HitScanEvent ReadHitScanEvent(this ref NetBufferReader reader)
    {
        Vector3 origin = ReadVector3Packed(ref reader);
        Vector3 direction = ReadVector3Packed(ref reader);
        float length = ReadPackedFloat(ref reader);
        byte ownerPacked = reader.ReadByte();
        bool isHit = (ownerPacked & (1 << 7)) != 0;
        byte ownerValue = (byte)(ownerPacked & 0x7F);
        // A zero owner value becomes null, mirroring the ?? 0 in WriteHitScanEvent.
        byte? ownerId = ownerValue == 0 ? null : ownerValue;
        byte pelletCount = reader.ReadByte();
        bool isSurfaceHit = reader.ReadByte() != 0;
        byte sourceVehicleId = reader.ReadByte();

        return new HitScanEvent
        {
            _origin = origin,
            _direction = direction,
            _length = length,
            _isHit = isHit,
            _ownerId = ownerId,
            _pelletCount = pelletCount,
            _isSurfaceHit = isSurfaceHit,
            _sourceVehicleId = sourceVehicleId,
        };
    }

    /// <summary>
    /// Reads the hellmet id and then the owner byte, treating 0 as no owner.
    /// </summary>
    public static MeleeEvent ReadMeleeEvent(this ref NetBufferReader reader)
    {
        byte hellmetId = reader.ReadByte();
        byte ownerValue = reader.ReadByte();

        return new MeleeEvent
        {
            _hellmetId = hellmetId,
            _ownerId = ownerValue == 0 ? null : ownerValue,
        };
    }

    /// <summary>
    /// Mirrors WriteBaseModel. The hellmet id array is sized from the three-bit count, so it holds
    /// 0 to 7 entries, and the slot array is always eight entries.
    /// </summary>
    public static BaseModel ReadBaseModel(this ref NetBufferReader reader)
    {
        BaseModel data = default;

        byte id = reader.ReadByte();
        byte flagsAndCount = reader.ReadByte();
        byte hellmetCount = (byte)(flagsAndCount & 0b111);
        int activeIdx = (flagsAndCount >> 3) & 0b111;
        // Seven is reserved for no active hellmet, so only indices 0 to 6 can be represented.
        sbyte activeHellmetIndex = activeIdx == 7 ? (sbyte)-1 : (sbyte)activeIdx;
        bool constructionSurfaceDestroyed = (flagsAndCount & 0b0100_0000) != 0;
        bool isOut = (flagsAndCount & 0b1000_0000) != 0;
        var boxOrderType = (BoxBuildType)reader.ReadByte();
        ushort kills = reader.ReadUShort();
        ushort deaths = reader.ReadUShort();
        short baseHealth = reader.ReadShort();

        var hellmetIds = new byte[hellmetCount];
        for (int i = 0; i < hellmetCount; i++)
            hellmetIds[i] = reader.ReadByte();

        var slots = new byte[8];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = reader.ReadByte();

        data._id = id;
        data._slots = slots;
        data._hellmetIds = hellmetIds;
        data._hellmetCount = hellmetCount;
        data._activeHellmetIndex = activeHellmetIndex;
        data._boxOrderType = boxOrderType;
        data._isOut = isOut;
        data._kills = kills;
        data._deaths = deaths;
        data._baseHealth = baseHealth;
        data._constructionSurfaceDestroyed = constructionSurfaceDestroyed;

        return data;
    }

    /// <summary>
    /// Ten count bytes come first, so every section and event list must hold at most 255 entries.
    /// Each count is cast to byte while its loop still writes every entry.
    /// </summary>
    public static void WriteReconcileData(this ref NetBufferWriter writer, ReconcileData data)
    {
        writer.WriteByte((byte)data._baseCount);
        writer.WriteByte((byte)data._boxCount);
        writer.WriteByte((byte)data._hellmetCount);
        writer.WriteByte((byte)data._itemCount);
        writer.WriteByte((byte)data._vehicleCount);
        writer.WriteByte((byte)data._projectileCount);
        writer.WriteByte((byte)data._towerCount);
        writer.WriteByte((byte)data._hitScanEvents.Count);
        writer.WriteByte((byte)data._meleeEvents.Count);
        writer.WriteByte((byte)data._lostEvents.Count);

        // Sections follow the count order, and ReadReconcileData relies on this exact order
        // because no section carries its own length or tag.
        for (int i = 0; i < data._baseCount; i++)
            WriteBaseModel(ref writer, data._baseModels[i]);

        for (int i = 0; i < data._boxCount; i++)
            WriteBoxModel(ref writer, data._boxModels[i]);

        for (int i = 0; i < data._hellmetCount; i++)
            WriteHellmetModel(ref writer, data._hellmetModels[i]);

        for (int i = 0; i < data._itemCount; i++)
            WriteItemModel(ref writer, data._itemModels[i]);

        for (int i = 0; i < data._vehicleCount; i++)
            WriteVehicleModel(ref writer, data._vehicleModels[i]);

        for (int i = 0; i < data._projectileCount; i++)
            WriteProjectileModel(ref writer, data._projectileModels[i]);

        for (int i = 0; i < data._towerCount; i++)
            WriteTowerModel(ref writer, data._towerModels[i]);

        for (int i = 0; i < data._hitScanEvents.Count; i++)
            WriteHitScanEvent(ref writer, data._hitScanEvents[i]);

        for (int i = 0; i < data._meleeEvents.Count; i++)
            WriteMeleeEvent(ref writer, data._meleeEvents[i]);

        for (int i = 0; i < data._lostEvents.Count; i++)
            WriteLostEvent(ref writer, data._lostEvents[i]);
    }

    /// <summary>
    /// Reads the ten counts first, then allocates arrays and lists sized by them and fills each
    /// section in the writer's order, with each element reader advancing the shared reader.
    /// </summary>
    public static ReconcileData ReadReconcileData(this ref NetBufferReader reader)
    {
        ReconcileData data = default;

        data._baseCount = reader.ReadByte();
        data._boxCount = reader.ReadByte();
        data._hellmetCount = reader.ReadByte();
        data._itemCount = reader.ReadByte();
        data._vehicleCount = reader.ReadByte();
        data._projectileCount = reader.ReadByte();
        data._towerCount = reader.ReadByte();

        // Event counts are kept in locals because they are needed only to drive the list-filling
        // loops below.
        var hitScanEventCount = reader.ReadByte();
        var meleeEventCount = reader.ReadByte();
        var lostEventCount = reader.ReadByte();

        // A zero count yields an empty array rather than null, so consumers can iterate every
        // section without null checks.
        var baseModels = new BaseModel[data._baseCount];
        for (int i = 0; i < data._baseCount; i++)
            baseModels[i] = ReadBaseModel(ref reader);

        var boxModels = new BoxModel[data._boxCount];
        for (int i = 0; i < data._boxCount; i++)
            boxModels[i] = ReadBoxModel(ref reader);

        var hellmetModels = new HellmetModel[data._hellmetCount];
        for (int i = 0; i < data._hellmetCount; i++)
            hellmetModels[i] = ReadHellmetModel(ref reader);

        var itemModels = new ItemModel[data._itemCount];
        for (int i = 0; i < data._itemCount; i++)
            itemModels[i] = ReadItemModel(ref reader);

        var vehicleModels = new VehicleModel[data._vehicleCount];
        for (int i = 0; i < data._vehicleCount; i++)
            vehicleModels[i] = ReadVehicleModel(ref reader);

        var projectileModels = new ProjectileModel[data._projectileCount];
        for (int i = 0; i < data._projectileCount; i++)
            projectileModels[i] = ReadProjectileModel(ref reader);

        var towerModels = new TowerModel[data._towerCount];
        for (int i = 0; i < data._towerCount; i++)
            towerModels[i] = ReadTowerModel(ref reader);

        // Each event list starts empty and grows to exactly the transmitted count.
        var hitScanEvents = new List<HitScanEvent>();
        for (int i = 0; i < hitScanEventCount; i++)
            hitScanEvents.Add(ReadHitScanEvent(ref reader));

        var meleeEvents = new List<MeleeEvent>();
        for (int i = 0; i < meleeEventCount; i++)
            meleeEvents.Add(ReadMeleeEvent(ref reader));

        var lostEvents = new List<LostEvent>();
        for (int i = 0; i < lostEventCount; i++)
            lostEvents.Add(ReadLostEvent(ref reader));

        data._baseModels = baseModels;
        data._boxModels = boxModels;
        data._hellmetModels = hellmetModels;
        data._itemModels = itemModels;
        data._vehicleModels = vehicleModels;
        data._projectileModels = projectileModels;
        data._towerModels = towerModels;
        data._hitScanEvents = hitScanEvents;
        data._meleeEvents = meleeEvents;
        data._lostEvents = lostEvents;

        return data;
    }

    /// <summary>
    /// Tick and the three input vectors are full-precision floats, unlike the quantized snapshot
    /// fields. Seven flag bits follow, and bit 7 is unused.
    /// </summary>
    public static Intent ReadReplicateData(this ref NetBufferReader reader)
    {
        int tick = reader.ReadInt();
        Vector2 move = reader.ReadVector2();
        Vector2 look = reader.ReadVector2();
        Vector2 vehicleTop = reader.ReadVector2();
        byte flags = reader.ReadByte();

        bool jump = (flags & 1) != 0;
        bool carry = (flags & (1 << 1)) != 0;
        bool attack = (flags & (1 << 2)) != 0;
        bool switchHellmet = (flags & (1 << 3)) != 0;
        bool destroy = (flags & (1 << 4)) != 0;
        bool action = (flags & (1 << 5)) != 0;
        bool switchTask = (flags & (1 << 6)) != 0;
        // A build-order byte is present only when the switch-task bit is set; otherwise
        // BoxBuildType.N is used, matching the conditional write in WriteReplicateData.
        var buildOrder = switchTask ? (BoxBuildType)reader.ReadByte() : BoxBuildType.N;

        return new Intent(
            tick,
            move,
            look,
            vehicleTop,
            jump,
            carry,
            attack,
            switchHellmet,
            destroy,
            action,
            switchTask,
            buildOrder);
    }

    /// <summary>
    /// A null owner becomes 0 and owner n becomes n + 1 in the top three bits, so owners 0 to 6
    /// survive the round trip. The prediction id keeps six bits (0 to 63) and the tick keeps 23
    /// bits, up to 8,388,607.
    /// </summary>
    public static void WritePredictionId(this ref NetBufferWriter writer, PredictionId predictionId)
    {
        // owner+1 = 3 bits, predictionId = 6 bits, tick = 23 bits.
        int packed = ((((predictionId._ownerId ?? -1) + 1) & 0b111) << 29)
            | ((predictionId._predictionId & 0b111111) << 23)
            | (predictionId._tick & 0x7FFFFF);
        // A three-bit owner value of 4 or more sets bit 31, so the packed int can be negative; the
        // reader's masks handle this.
        writer.WriteInt(packed);
    }

    /// <summary>
    /// Reverses WritePredictionId. An owner field of 0 decodes to null and any other value decodes
    /// to that value minus one.
    /// </summary>
    public static PredictionId ReadPredictionId(this ref NetBufferReader reader)
    {
        int packed = reader.ReadInt();
        // The mask is required because >> on an int copies the sign bit: owner value 5 shifted
        // into bit 29 makes the int negative, and >> 29 yields -3 before & 0b111 recovers 5.
        int ownerPlusOne = (packed >> 29) & 0b111;
        byte predictionId = (byte)((packed >> 23) & 0b111111);
        int tick = packed & 0x7FFFFF;

        return new PredictionId
        {
            _ownerId = ownerPlusOne > 0 ? (byte)(ownerPlusOne - 1) : null,
            _predictionId = predictionId,
            _tick = tick,
        };
    }

    /// <summary>
    /// Writes the tick, move, look and vehicleTop vectors, then the flag byte, and appends the
    /// build order only when switching task. ReadReplicateData depends on this exact order.
    /// </summary>
    public static void WriteReplicateData(this ref NetBufferWriter writer, Intent data)
    {
        writer.WriteInt(data._tick);
        writer.WriteVector2(data._move);
        writer.WriteVector2(data._look);
        writer.WriteVector2(data._vehicleTop);

        byte flags = 0;
        if (data._jump) flags |= 1;
        if (data._carry) flags |= 1 << 1;
        if (data._attack) flags |= 1 << 2;
        if (data._switchHellmet) flags |= 1 << 3;
        if (data._destroy) flags |= 1 << 4;
        if (data._action) flags |= 1 << 5;
        if (data._switchTask) flags |= 1 << 6;

        writer.WriteByte(flags);
        // Build order is sent only alongside a task switch, saving one byte on most inputs.
        if (data._switchTask)
            writer.WriteByte((byte)data._buildOrder);
    }
}
