/*
 * ActionEvent names only the acting hellmet, while MoveEvent carries one hellmet's Move, Look and
 * VehicleTop vectors and a jump flag.
 */
using System.Numerics;

namespace Hellmets.Core.ECS.Events
{
    public class ActionEvent
    {
        public byte _hellmetId;
    }

    public struct MoveEvent
    {
        public byte HellmetId { get; set; }

        public Vector2 Move { get; set; }
        public Vector2 Look { get; set; }
        public Vector2 VehicleTop { get; set; }

        public bool Jump { get; set; }
    }
}
