namespace Hellmets.Core.ECS.Events
{
    /// <summary>
    /// Makes the base's next hellmet its active one.
    /// </summary>
    public class SwitchHellmetEvent
    {
        public byte _baseId;
    }
}
