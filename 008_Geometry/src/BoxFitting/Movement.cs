/*
 * Describes a weighted, labelled move between two 3D points; the derived properties give its unit
 * direction and its length.
 */
using Geometry;

namespace BoxFitting
{
    public sealed class Movement
    {
        public Vector3D Origin;
        public Vector3D Destination;
        public double Weight;
        public int Index;
        public string Label = "";
        public string Description = "";

        public Vector3D Displacement
        {
            // This is the unit direction only; Distance gives the magnitude.
            get { return (Destination - Origin).Normalized(); }
        }

        public double Distance
        {
            get { return (Destination - Origin).Length(); }
        }
    }
}
