using System;
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Ai;

public static class PathNodeBuilder
{
    public static PathNode[] Build(World world) => throw new NotImplementedException();
}
