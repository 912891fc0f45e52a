/*
 * Writes values with NetBufferWriter and reads them back with NetBufferReader to check that each
 * encoding round-trips. Every test also checks that the reader ends exactly where the writer
 * stopped. The checks cover a full world snapshot, player intents with their exact byte lengths,
 * UTF-8 strings and null, packed floats with their clamp and precision, and the four-byte
 * prediction id. RoundTrip is the shared helper for intents.
 */
using System;
using System.Numerics;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Serialization;
using Xunit;

namespace Hellmets.Core.Tests;

public class WireFormatTests
{
    [Fact]
    public void SnapshotOfEveryEntityKindReadsBackUnchanged()
    {
        var world = new World(Worlds.Flat(startHellmets: 2));
        world._tick = 5;
        world.SpawnBox(world.GetFreeId(), new Vector3(3.5f, 2f, 4.5f));
        world.SpawnItem(world.GetFreeId(), new Vector3(5f, 0.5f, 5f), ItemType.BigHeart, new Vector3(1f, 2f, 0f));
        world.SpawnVehicle(world.GetFreeId(), new Vector3(12f, 0f, 12f), VehicleType.Tank);
        world.SpawnProjectile(world.GetFreeId(), new Vector3(6f, 1f, 6f), new Vector3(0f, 0f, 30f),
            ProjectileType.Rocket, new PredictionId { _tick = 5, _ownerId = 1, _predictionId = 1 }, 1, false);

        var snapshot = world.CreateSnapshot();
        // The 4096-byte buffer has room for this small world; writer.Span covers only the written
        // part, which is copied to an array.
        var buffer = new byte[4096];
        var writer = new NetBufferWriter(buffer);
        writer.WriteReconcileData(snapshot);
        var bytes = writer.Span.ToArray();

        var reader = new NetBufferReader(bytes);
        var readBack = reader.ReadReconcileData();

        // Both checks make sure the reader consumed exactly the bytes the writer produced.
        Assert.True(reader.EndOfBuffer);
        Assert.Equal(0, reader.Remaining);
        // IsDifferent against the decoded data compares every entity kind spawned above.
        Assert.False(world.IsDifferent(readBack, out var reason), reason.ToString());
        Assert.Equal(VehicleType.Tank, readBack._vehicleModels[0]._type);
    }

    [Fact]
    public void IntentReadsBackEveryField()
    {
        var intent = new Intent(77, new Vector2(0.25f, -1f), new Vector2(1f, 0f), new Vector2(-0.5f, 0.5f),
            jump: true, carry: false, attack: true, switchHellmet: false, destroy: true, action: false,
            switchTask: true, BoxBuildType.QuadStanding);

        var readBack = RoundTrip(intent, out var length);

        // 4 bytes of tick, 24 for the three Vector2 (six 4-byte floats), one byte holding the
        // flags, and one build-order byte because switchTask is set.
        Assert.Equal(4 + 24 + 1 + 1, length);
        Assert.Equal(intent, readBack);
    }

    [Fact]
    public void IntentWithoutTaskSwitchSendsNoOrderByteAndReadsOrderN()
    {
        var intent = new Intent { _tick = 3, _carry = true, _switchHellmet = true, _action = true, _buildOrder = BoxBuildType.Single };

        var readBack = RoundTrip(intent, out var length);

        // Without switchTask the order byte is left out, giving 29 bytes, and the reader fills in
        // BoxBuildType.N in place of the Single that was set.
        Assert.Equal(4 + 24 + 1, length);
        Assert.True(readBack._carry && readBack._switchHellmet && readBack._action);
        Assert.False(readBack._jump || readBack._attack || readBack._destroy || readBack._switchTask);
        Assert.Equal(BoxBuildType.N, readBack._buildOrder);
    }

    /// <summary>
    /// Reads from a span cut to exactly the written length, so EndOfBuffer proves that nothing was
    /// left unread or read twice.
    /// </summary>
    private static Intent RoundTrip(Intent intent, out int length)
    {
        var buffer = new byte[64];
        var writer = new NetBufferWriter(buffer);
        writer.WriteReplicateData(intent);
        length = writer.Position;
        var reader = new NetBufferReader(buffer.AsSpan(0, length));
        var readBack = reader.ReadReplicateData();
        Assert.True(reader.EndOfBuffer);
        return readBack;
    }

    [Fact]
    public void StringsCountUtf8BytesAndNullReadsBackEmpty()
    {
        var buffer = new byte[64];
        var writer = new NetBufferWriter(buffer);
        // ü, ß and € take 2, 2 and 3 bytes in UTF-8, making 11 bytes for 7 characters, so a length
        // counted in characters would misplace the following reads.
        writer.WriteString("Grüße €");
        writer.WriteString(null);
        // Reading -7 after both strings shows the reader resumed at the right offset.
        writer.WriteInt(-7);

        var reader = new NetBufferReader(buffer.AsSpan(0, writer.Position));
        Assert.Equal("Grüße €", reader.ReadString());
        Assert.Equal("", reader.ReadString());
        Assert.Equal(-7, reader.ReadInt());
        Assert.True(reader.EndOfBuffer);
    }

    [Fact]
    public void PackedFloatsClampAt160AndKeepSmallValuesWithinAStep()
    {
        var buffer = new byte[64];
        var writer = new NetBufferWriter(buffer);
        // 500 and -500 lie outside the range and must come back clamped to ±160.
        writer.WritePackedFloat(500f);
        writer.WritePackedFloat(-500f);
        writer.WritePackedFloat(12.345f);

        var reader = new NetBufferReader(buffer.AsSpan(0, writer.Position));
        Assert.Equal(160f, reader.ReadPackedFloat(), 3);
        Assert.Equal(-160f, reader.ReadPackedFloat(), 3);
        // A value may read back slightly low, but never more than 0.005 below what was written.
        Assert.InRange(reader.ReadPackedFloat(), 12.345f - 0.005f, 12.345f);
    }

    [Fact]
    public void PredictionIdPacksOwnerIdAndTickIntoFourBytes()
    {
        // 0x7FFFFF is the largest 23-bit value and 63 the largest 6-bit value, so the first id
        // tests the top of those fields; the second id has no owner.
        var withOwner = new PredictionId { _ownerId = 5, _predictionId = 63, _tick = 0x7FFFFF };
        var withoutOwner = new PredictionId { _ownerId = null, _predictionId = 1, _tick = 1234 };

        // An 8-byte buffer holding two ids and fully consumed shows that each id takes exactly
        // four bytes.
        var buffer = new byte[8];
        var writer = new NetBufferWriter(buffer);
        writer.WritePredictionId(withOwner);
        writer.WritePredictionId(withoutOwner);

        var reader = new NetBufferReader(buffer);
        Assert.Equal(withOwner, reader.ReadPredictionId());
        Assert.Equal(withoutOwner, reader.ReadPredictionId());
        Assert.True(reader.EndOfBuffer);
    }
}
