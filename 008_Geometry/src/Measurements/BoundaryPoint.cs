using Geometry;

namespace Measurements
{
    /// <summary>A boundary or inner point, and whether it was placed by a click.</summary>
    public readonly struct BoundaryPoint
    {
        /// <summary>
        /// Placed points count toward PlacedPointCount; corners and inner points taken from the
        /// input are not placed.
        /// </summary>
        private readonly Vector3D _point;
        private readonly bool _isPlaced;

        public BoundaryPoint(Vector3D point, bool isPlaced)
        {
            _point = point;
            _isPlaced = isPlaced;
        }

        public Vector3D Point => _point;

        public bool IsPlaced => _isPlaced;
    }
}
