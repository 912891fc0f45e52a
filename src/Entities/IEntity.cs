using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Entities;

/// <summary>
/// What every entity state holds: its id from the world's pool and the id of the client
/// prediction that spawned it.
/// </summary>
public interface IEntity
{
    byte _id { get; set; }
    PredictionId _predictionId { get; set; }
}
