namespace Hellmets.Core.ECS.Events
{
    /// <summary>
    /// Toggles between picking up the box in reach and dropping the carried one. _throw always
    /// throws the carried box instead of setting it down.
    /// </summary>
    public class BoxPickupDropEvent
    {
        public byte _hellmetId;
        public bool _throw;
    }
}
