using System.Collections.Generic;

namespace Geometry
{
	/// <summary>An axis-aligned box in plan, with a score carried as padding.</summary>
	public sealed class BoundingBox
	{
		public double minX, maxX, minY, maxY, padding;

		public bool Contains(double x, double y) => x >= minX && x <= maxX && y >= minY && y <= maxY;
	}

	/// <summary>A fitted circle candidate: accepted or not, with its circle.</summary>
	public sealed class WitnessFit
	{
		public bool Accepted;
		public WitnessCircle Circle;
	}

	/// <summary>The axis ends of a candidate circle, its radius and its second radius (an unscaled score).</summary>
	public sealed class WitnessCircle
	{
		public double[] Start, End;
		public double Radius, RadiusB;
	}
}

namespace Geometry
{
	/// <summary>
	/// The coarse block grid of GridGroundFilter: gx × gy square blocks of side grid from (minX, minY), the blocks chosen
	/// as ground (FilledCells), their boxes, and the counts the filter keeps.
	/// </summary>
	public sealed class BlockGrid
	{
		private readonly double minX, minY, grid;
		private readonly int gx, gy;
		private readonly bool[] filled;
		private readonly List<BoundingBox> boxes = new List<BoundingBox>();
		private int totalBlocks, blocksWithGround, roughBlocks, chosenBlocks;
		private long extraPoints;

		public BlockGrid(double minX, double minY, double grid, int gx, int gy)
		{
			this.minX = minX; this.minY = minY; this.grid = grid; this.gx = gx; this.gy = gy;
			filled = new bool[gx * gy];
		}

		/// <summary>The index of the block holding (x, y), row by row; -1 outside the grid.</summary>
		public int CellIndexOf(double x, double y)
		{
			int column = (int)System.Math.Floor((x - minX) / grid), row = (int)System.Math.Floor((y - minY) / grid);
			return column < 0 || row < 0 || column >= gx || row >= gy ? -1 : row * gx + column;
		}

		public bool[] FilledCells() => filled;
		public List<BoundingBox> Boxes() => boxes;
		public int TotalBlocks() => totalBlocks;
		public void SetTotalBlocks(int value) => totalBlocks = value;
		public int BlocksWithGround() => blocksWithGround;
		public void SetBlocksWithGround(int value) => blocksWithGround = value;
		public int RoughBlocks() => roughBlocks;
		public void SetRoughBlocks(int value) => roughBlocks = value;
		public int ChosenBlocks() => chosenBlocks;
		public void SetChosenBlocks(int value) => chosenBlocks = value;
		public long ExtraPoints() => extraPoints;
		public void SetExtraPoints(long value) => extraPoints = value;
	}
}
