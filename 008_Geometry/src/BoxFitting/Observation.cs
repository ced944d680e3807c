/*
 * Pairs a wall-side reading with a channel, priority and position.
 */
using Geometry;

namespace BoxFitting
{
    public sealed class Observation
    {
        public WallSide Reading;
        public int ChannelId;
        public int Priority;
        public Vector3D Position;
    }
}
