/*
 * Holds four edge coordinates set once; no order between left and right or top and bottom is
 * checked.
 */
namespace Geometry
{
	public sealed class Rectangle
	{
		public Rectangle(double left, double top, double right, double bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public double Left { get; }

		public double Top { get; }

		public double Right { get; }

		public double Bottom { get; }
	}
}
