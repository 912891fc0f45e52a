// MatchHost is a stand-in for the game's server, which is not part of this library and is not
// rebuilt here. It plays only the host's part of a match: it owns the World and the Simulation,
// advances the tick, clears the per-tick events, feeds each human base's Intent to Decide, runs
// BuildSensors, System and Simulate, and then applies (and clears) the spawn and despawn events
// queued since the last tick, since nothing in the library consumes them. The example and the
// tests drive every job through it, as the server would.
using System;
using Hellmets.Core.ECS;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Events.DespawnEvents;
using Hellmets.Core.ECS.Events.SpawnEvents;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using Hellmets.Core.Serialization;
using Hellmets.Core.Simulation;

namespace Hellmets.Example;

public class MatchHost
{
    public readonly World _world;
    public readonly Simulation _simulation;
    public readonly TickDriver _tickDriver;

    /// <summary>
    /// This tick's input per base index (base id - 1); cleared once the tick has run.
    /// </summary>
    private readonly Intent?[] _intents;

    public MatchHost(WorldParams worldParams, bool bakeAiMap = true, int ticksPerSecond = 64)
    {
        _world = new World(worldParams);
        // The AI pass is skipped without the baked map.
        if (bakeAiMap)
            _world.BakeAiMap();

        _simulation = new Simulation(_ => { }, false, ticksPerSecond);
        _intents = new Intent?[_world._baseCount];
        _tickDriver = new TickDriver(ticksPerSecond);
        _tickDriver.OnTick += (_, _) => Tick();
        _tickDriver.SetRunning(true);
    }

    public void SetIntent(byte baseId, Intent intent) => _intents[baseId - 1] = intent;

    /// <summary>
    /// Lets the tick driver run as many ticks as the elapsed time allows.
    /// </summary>
    public void Update(float deltaTime) => _tickDriver.Update(deltaTime);

    public void Tick()
    {
        var world = _world;
        world._tick++;
        ClearEvents(world);

        for (var i = 0; i < world._baseCount; i++)
        {
            var baseId = (byte)(i + 1);
            if (_intents[i] is { } intent && !world.IsBot(baseId))
                _simulation.Decide(world, baseId, intent);
            _intents[i] = null;
        }

        _simulation.BuildSensors(world);
        _simulation.System(world);
        _simulation.Simulate(world);

        // Cleared once applied rather than at the start of the next tick, so the despawns that
        // AbandonBase and DamageHouse queue between ticks are applied too.
        ApplySpawnEvents(world);
        ApplyDespawnEvents(world);
        world._spawnEvents.Clear();
        world._despawnEvents.Clear();
    }

    private static void ClearEvents(World world)
    {
        world._switchHellmetEvents.Clear();
        world._moveEvents.Clear();
        world._boxPickupDropEvents.Clear();
        world._boxDestroyEvents.Clear();
        world._attackEvents.Clear();
        world._actionEvents.Clear();
        world._switchTaskEvents.Clear();
        world._hitScanEvents.Clear();
        world._meleeEvents.Clear();
        world._lostEvents.Clear();
    }

    /// <summary>
    /// World's Spawn methods drop (or, for vehicles and hellmets, overflow) a full array, so an id
    /// is only drawn when the entity has room.
    /// </summary>
    private static void ApplySpawnEvents(World world)
    {
        // A projectile's prediction id numbers its owner's shots within the tick from 1, the same
        // rule a predicting client follows, so ConfirmPredictedSpawns can match them.
        var shotsPerOwner = new byte[256];

        foreach (var spawnEvent in world._spawnEvents)
        {
            if (world._freeIdCount == 0)
                return;

            switch (spawnEvent)
            {
                case BoxSpawnEvent when world._boxCount < world._boxes.Length:
                    world.SpawnBox(world.GetFreeId(), spawnEvent.Position);
                    break;
                case ItemSpawnEvent item when world._itemCount < world._items.Length:
                    world.SpawnItem(world.GetFreeId(), item.Position, item.Type, item.LinearVelocity);
                    break;
                case VehicleSpawnEvent vehicle when world._vehicleCount < world._vehicles.Length:
                    world.SpawnVehicle(world.GetFreeId(), vehicle.Position, vehicle.Type);
                    break;
                case HellmetSpawnEvent hellmet when world._hellmetCount < world._hellmets.Length
                                                    && world._bases[hellmet.PlayerId]._hellmetCount <
                                                    world._bases[hellmet.PlayerId]._hellmetIds.Length:
                    world.SpawnHellmet(world.GetFreeId(), hellmet.PlayerId, hellmet.Position, hellmet.IsSuperHellmet);
                    break;
                case ProjectileSpawnEvent projectile when world._projectileCount < world._projectiles.Length:
                    var predictionId = new PredictionId
                    {
                        _tick = world._tick,
                        _ownerId = projectile.PlayerId,
                        _predictionId = ++shotsPerOwner[projectile.PlayerId ?? 0]
                    };
                    world.SpawnProjectile(world.GetFreeId(), projectile.Position, projectile.LinearVelocity,
                        projectile.Type, predictionId, projectile.PlayerId ?? 0, projectile.OwnerIsSuper,
                        projectile.FromTower);
                    break;
            }
        }
    }

    /// <summary>
    /// Several systems may queue the same entity in one tick, and most Despawn methods fail on an
    /// unknown id, so each is checked first. Tower ids (1..n) are not from the pool and are not
    /// returned to it.
    /// </summary>
    private static void ApplyDespawnEvents(World world)
    {
        foreach (var despawnEvent in world._despawnEvents)
        {
            var id = despawnEvent.EntityId;
            switch (despawnEvent)
            {
                case BoxDespawnEvent when world.GetBoxById(id, out _) != -1:
                    world.DespawnBox(id);
                    break;
                case ItemDespawnEvent when world.GetItemById(id, out _) != -1:
                    world.DespawnItem(id);
                    break;
                case VehicleDespawnEvent when world.GetVehicleById(id, out _) != -1:
                    world.DespawnVehicle(id);
                    break;
                case HellmetDespawnEvent when world.GetHellmetById(id, out _) != -1:
                    world.DespawnHellmet(id);
                    break;
                case ProjectileDespawnEvent when world.GetProjectileById(id, out _) != -1:
                    world.DespawnProjectile(id);
                    break;
                case TowerDespawnEvent when world.GetTowerById(id, out _) != -1:
                    world.DespawnTower(id);
                    continue;
                default:
                    continue;
            }

            world.ReturnFreeId(id);
        }
    }

    /// <summary>
    /// The snapshot as the server sends it.
    /// </summary>
    public byte[] WriteSnapshot()
    {
        var buffer = new byte[64 * 1024];
        var writer = new NetBufferWriter(buffer);
        writer.WriteReconcileData(_world.CreateSnapshot());
        return writer.Span.ToArray();
    }

    public static ReconcileData ReadSnapshot(byte[] bytes)
    {
        var reader = new NetBufferReader(bytes);
        return reader.ReadReconcileData();
    }
}
