using Hellmets.Core.ECS.Types;

namespace Hellmets.Core.ECS.Events
{
    /// <summary>
    /// Sets the build order of a base.
    /// </summary>
    public class SwitchTaskEvent
    {
        public byte _baseId;
        public BoxBuildType _buildType;
    }
}
