using System;
using Hellmets.Core.ECS.Entities;

namespace Hellmets.Core.ECS.Ai;

public class PathGraph
{
    public static PathGraph Build(World world) => throw new NotImplementedException();
}
