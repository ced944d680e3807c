using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
	/// <summary>The points as a grid of axis-aligned cells, for radius and nearest-point queries.</summary>
	internal sealed class SpatialIndex
	{
		/// <summary>
		/// Adding 2^20 makes every index from -2^20 to 2^20-1 non-negative and fit in 21 bits. This
		/// keeps the three fields apart inside one long.
		/// </summary>
		private const int Coordinate_Offset = 1048576;

		private readonly Vector3D[] Cloud;
		private readonly double Cell;
		private readonly Vector3D Origin;
		private readonly int[] CellIndex;

		/// <summary>
		/// A cell's points, lying next to each other in CellIndex.
		/// </summary>
		private struct CellRange
		{
			public int First;
			public int Count;
		}

		private readonly Dictionary<long, CellRange> Spans;
		private readonly int MaximumRadius;

		/// <summary>
		/// The cells' edge length.
		/// </summary>
		public double Spacing { get { return Cell; } }

		/// <summary>
		/// Sorts the points into cells of the given size.
		/// </summary>
		/// <param name="Points"></param>
		/// <param name="Cell_Size"></param>
		public SpatialIndex(Vector3D[] Points, double Cell_Size)
		{
			Cloud = Points;
			Cell = Cell_Size;

			double MinimumX = double.MaxValue;
			double MinimumY = double.MaxValue;
			double MinimumZ = double.MaxValue;
			double MaximumX = double.MinValue;
			double MaximumY = double.MinValue;
			double MaximumZ = double.MinValue;

			foreach (Vector3D Point in Points)
			{
				MinimumX = Math.Min(MinimumX, Point.X);
				MinimumY = Math.Min(MinimumY, Point.Y);
				MinimumZ = Math.Min(MinimumZ, Point.Z);
				MaximumX = Math.Max(MaximumX, Point.X);
				MaximumY = Math.Max(MaximumY, Point.Y);
				MaximumZ = Math.Max(MaximumZ, Point.Z);
			}

			// With no points, the origin falls to zero and the search radius to 0, and the index
			// stays empty.
			Origin = Points.Length > 0 ? new Vector3D(MinimumX, MinimumY, MinimumZ) : Vector3D.Zero();
			// This is the cell count across the widest extent plus one, so growing shells
			// eventually cover every point from any cell.
			MaximumRadius = Points.Length > 0 ? (int)Math.Ceiling(Math.Max(MaximumX - MinimumX, Math.Max(MaximumY - MinimumY, MaximumZ - MinimumZ)) / Cell_Size) + 1 : 0;

			long[] Keys = new long[Points.Length];
			CellIndex = new int[Points.Length];
			for (int i = 0; i < Points.Length; i++)
			{
				this.Cell_Indices_Of(Points[i], out int IndexX, out int IndexY, out int IndexZ);
				Keys[i] = Cell_Key(IndexX, IndexY, IndexZ);
				CellIndex[i] = i;
			}

			Array.Sort(Keys, CellIndex);	// offset keys sort by x, then y, then z

			// a run of the same key is a cell: its first index and its length
			Spans = new Dictionary<long, CellRange>();
			int Start = 0;
			// The loop runs one step past the end so the last run of keys is closed as well.
			for (int index = 1; index <= Keys.Length; index++)
			{
				if (index == Keys.Length || Keys[index] != Keys[Start])
				{
					Spans[Keys[Start]] = new CellRange
					{
						First = Start,
						Count = index - Start
					};
					Start = index;
				}
			}
		}

		/// <summary>
		/// The indices of the cell holding a point.
		/// </summary>
		/// <param name="Point"></param>
		/// <param name="IndexX"></param>
		/// <param name="IndexY"></param>
		/// <param name="IndexZ"></param>
		private void Cell_Indices_Of(Vector3D Point, out int IndexX, out int IndexY, out int IndexZ)
		{
			IndexX = (int)Math.Floor((Point.X - Origin.X) / Cell);
			IndexY = (int)Math.Floor((Point.Y - Origin.Y) / Cell);
			IndexZ = (int)Math.Floor((Point.Z - Origin.Z) / Cell);
		}

		/// <summary>
		/// Key derived from the cells' indices.
		/// </summary>
		/// <param name="IndexX"></param>
		/// <param name="IndexY"></param>
		/// <param name="IndexZ"></param>
		private static long Cell_Key(int IndexX, int IndexY, int IndexZ)
		{
			return ((long)(IndexX + Coordinate_Offset) << 42) | ((long)(IndexY + Coordinate_Offset) << 21) | (long)(IndexZ + Coordinate_Offset);
		}

		/// <summary>
		/// Fill List with every point (indices into the points) within Radius of Point.
		/// </summary>
		/// <param name="Point"></param>
		/// <param name="Radius"></param>
		/// <param name="List"></param>
		public void QueryRadius(Vector3D Point, double Radius, List<int> List)
		{
			List.Clear();
			double RadiusSquared = Radius * Radius;
			this.Cell_Indices_Of(Point, out int IndexX, out int IndexY, out int IndexZ);
			// Cells are scanned in a cube; the exact distance test below trims it to a sphere.
			int Range = (int)Math.Ceiling(Radius / Cell);
			for (int x = IndexX - Range; x <= IndexX + Range; x++)
			{
				for (int y = IndexY - Range; y <= IndexY + Range; y++)
				{
					for (int z = IndexZ - Range; z <= IndexZ + Range; z++)
					{
						if (Spans.TryGetValue(Cell_Key(x, y, z), out CellRange Span))
						{
							for (int index = Span.First; index < Span.First + Span.Count; index++)
							{
								int Point_Index = CellIndex[index];
								Vector3D Difference = Cloud[Point_Index] - Point;
								if (Difference.X * Difference.X + Difference.Y * Difference.Y + Difference.Z * Difference.Z <= RadiusSquared)
								{
									List.Add(Point_Index);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The Size_Two nearest points (indices into the points) to Point within Max_Distance, ascending: searches shells of cells outward and keeps the nearest seen in order.
		/// </summary>
		/// <param name="Point"></param>
		/// <param name="Size_Two"></param>
		/// <param name="Max_Distance"></param>
		/// <param name="Distances_Squared"></param>
		/// <param name="Index"></param>
		/// <returns>How many points were found.</returns>
		public int FindNearest(Vector3D Point, int Size_Two, double Max_Distance, double[] Distances_Squared, int[] Index)
		{
			int Size = 0;
			double StopSquare = Max_Distance * Max_Distance;
			this.Cell_Indices_Of(Point, out int IndexX, out int IndexY, out int IndexZ);
			// Shell Distance holds the cells whose largest index offset equals Distance.
			for (int Distance = 0; Distance <= MaximumRadius; Distance++)
			{
				for (int x = IndexX - Distance; x <= IndexX + Distance; x++)
				{
					for (int y = IndexY - Distance; y <= IndexY + Distance; y++)
					{
						// inside the shell only its two z faces are new
						int Step = Math.Abs(x - IndexX) == Distance || Math.Abs(y - IndexY) == Distance || Distance == 0 ? 1 : Distance * 2;
						for (int z = IndexZ - Distance; z <= IndexZ + Distance; z += Step)
						{
							if (Spans.TryGetValue(Cell_Key(x, y, z), out CellRange Span))
							{
								for (int point = Span.First; point < Span.First + Span.Count; point++)
								{
									int Point_Index = CellIndex[point];
									Vector3D Difference = Cloud[Point_Index] - Point;
									double DifferenceSquared = Difference.X * Difference.X + Difference.Y * Difference.Y + Difference.Z * Difference.Z;
									// A point is inserted when it is within Max_Distance and beats
									// the current last entry, or while the list is not yet full.
									if (!(DifferenceSquared > StopSquare) && (Size != Size_Two || !(DifferenceSquared >= Distances_Squared[Size_Two - 1])))
									{
										int Place;
										// When the list is full, the last entry is overwritten and
										// then shifted into place, which keeps the distances
										// ascending.
										if (Size < Size_Two) { Place = Size++; } else { Place = Size_Two - 1; }
										for (; Place > 0 && Distances_Squared[Place - 1] > DifferenceSquared; Place--)
										{
											Distances_Squared[Place] = Distances_Squared[Place - 1];
											Index[Place] = Index[Place - 1];
										}
										Distances_Squared[Place] = DifferenceSquared;
										Index[Place] = Point_Index;
									}
								}
							}
						}
					}
				}
				// Any unseen point lies in a later shell, so it is at least Distance times Cell
				// away. Once the list is full and its farthest entry is closer than that, no later
				// point can enter.
				double Reach = Distance * Cell;
				if (Reach >= Max_Distance || Size == Size_Two && Distances_Squared[Size_Two - 1] <= Reach * Reach) { break; }
			}
			return Size;
		}
	}
}
