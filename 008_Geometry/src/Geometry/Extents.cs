/*
 * Holds an immutable axis-aligned 3D box as six bounds set once in the constructor; nothing checks
 * that each minimum lies below its maximum.
 */
namespace Geometry
{
	public sealed class Extents
	{
		public Extents(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
		{
			MinX = minX;
			MinY = minY;
			MinZ = minZ;
			MaxX = maxX;
			MaxY = maxY;
			MaxZ = maxZ;
		}

		public double MinX { get; }

		public double MinY { get; }

		public double MinZ { get; }

		public double MaxX { get; }

		public double MaxY { get; }

		public double MaxZ { get; }
	}
}
