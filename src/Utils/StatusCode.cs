namespace Hellmets.Core.ECS.Utils;

/// <summary>
/// The "not found" results of World's lookups, which return an array index or -1.
/// </summary>
public static class StatusCode
{
    public const int BoxNotFound = -1;
    public const int VehicleNotFound = -1;
}
