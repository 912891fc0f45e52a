namespace Hellmets.Core.ECS.Events
{
    /// <summary>
    /// Smash request for the box in the hellmet's reach.
    /// </summary>
    public class BoxDestroyEvent
    {
        public byte _hellmetId;
    }
}
