using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Framing;

internal sealed class FacadeGrid {
	public double Width = 3000, Height = 3000, HandleDepth = 1000, FaceOffsetOverride = double.NaN;

	/// <summary>Column widths and row heights in mm.</summary>
	public List<double> ColumnWidths = [3000];
	public List<double> RowHeights = [3000];
	/// <summary>The cell kinds row by row, and the vertical and horizontal
	/// mullion section codes.</summary>
	public List<string> Cells = ["Glass"], VerticalMullions = ["R50x150", "R50x150"],
		HorizontalMullions = ["R50x150", "R50x150"];

	public double BaseOffset;

	/// <summary>The cell kinds Glass, Solid and Empty, then the door and
	/// window types.</summary>
	public static readonly string[] CellKinds = ["Glass", "Solid", "Empty"];
	/// <summary>
	/// The kinds beyond the first three come from the door and window types, in that order.
	/// </summary>
	public static readonly string[] AllCellKinds = [.. CellKinds, .. CurtainFamilyFactory.DoorTypes, .. CurtainFamilyFactory.WindowTypes];
	public int ColumnCount() => ColumnWidths.Count;
	public int RowCount() => RowHeights.Count;
	/// <summary>
	/// Cells is row-major: row 1, column 2 of a three-column grid is index 5.
	/// </summary>
	public string GetCell(int row, int column) => Cells[row * ColumnWidths.Count + column];

	/// <summary>The face offset override, or else half the depth of the
	/// deepest mullion section.</summary>
	public double FaceOffset() => double.IsNaN(FaceOffsetOverride) ? VerticalMullions.Concat(HorizontalMullions).Select(Section.Parse)
		.Where(section => section != null).Select(section => section!.Depth()).DefaultIfEmpty()
		.Max() / 2 : FaceOffsetOverride;

	/// <summary>A copy with its own lists.</summary>
	public FacadeGrid Clone() {
		// MemberwiseClone shares the lists, so each is copied below to keep edits on the copy off
		// the original.
		FacadeGrid retval = (FacadeGrid)MemberwiseClone();
		retval.ColumnWidths = new(ColumnWidths); retval.RowHeights = new(RowHeights); retval.Cells = new(Cells);
		retval.VerticalMullions = new(VerticalMullions); retval.HorizontalMullions = new(HorizontalMullions);
		return retval;
	}

	/// <summary>Sets the column count (1 to 40): each row keeps its cells,
	/// new columns copy the last one, and the widths are split evenly.</summary>
	public void SetColumnCount(int count) {
		// Cells are rebuilt against the old ColumnWidths count, so the widths must be replaced
		// only after this loop.
		count = Math.Max(1, Math.Min(40, count));
		List<string> cells = new();
		for (int row = 0; row < RowHeights.Count; row++)
			for (int column = 0; column < count; column++)
				cells.Add(Cells[row * ColumnWidths.Count + Math.Min(column, ColumnWidths.Count - 1)]);
		Cells = cells;
		VerticalMullions = ResizeMullions(VerticalMullions, count + 1);
		// Every resize discards custom widths; three columns on a 3000 mm wall get 1000 each.
		ColumnWidths = Enumerable.Repeat(Width / count, count).ToList();	// the wall evenly
	}

	/// <summary>Sets the row count the same way.</summary>
	public void SetRowCount(int count) {
		count = Math.Max(1, Math.Min(40, count));
		List<string> cells = new();
		for (int row = 0; row < count; row++)
			for (int column = 0; column < ColumnWidths.Count; column++)
				cells.Add(Cells[Math.Min(row, RowHeights.Count - 1) * ColumnWidths.Count + column]);
		Cells = cells;
		HorizontalMullions = ResizeMullions(HorizontalMullions, count + 1);
		RowHeights = Enumerable.Repeat(Height / count, count).ToList();
	}

	/// <summary>Resizes a mullion list to the given count: both ends stay,
	/// the inner ones are kept in order and the last inner one (or the
	/// first end) fills the rest.</summary>
	private static List<string> ResizeMullions(List<string> mullions, int count) {
		// Assumes at least two mullions; with a count of 2 only the two ends are kept.
		string first = mullions[0], last = mullions[^1]; List<string> inner = mullions.Skip(1).Take(mullions.Count - 2).ToList(); string filler = inner.Count > 0 ? inner[^1] : first;
		List<string> result = new() { first };
		// From ["A","B","C","D"] to count 6: A, B, C, C, C, D.
		for (int index = 0; index < count - 2; index++) result.Add(index < inner.Count ? inner[index] : filler); result.Add(last);
		return result; }
	/// <summary>Scales the column widths and row heights to a new size,
	/// each only when it changes.</summary>
	public void SetSize(double width, double height) {
		// Zero, negative or unchanged sizes leave the spans alone.
		if (width > 0 && Math.Abs(width - Width) > .000001) {
			// Scaling by the sum rather than the old Width keeps the spans adding up to the new
			// width even if they had drifted.
			double factor = width / ColumnWidths.Sum();
			ColumnWidths = ColumnWidths.Select(value => value * factor).ToList();
			Width = width;
		}
		if (height > 0 && Math.Abs(height - Height) > .000001) {
			double factor = height / RowHeights.Sum();
			RowHeights = RowHeights.Select(value => value * factor).ToList();
			Height = height;
		}
	}
	public void EqualizeColumns() => ColumnWidths = Enumerable.Repeat(Width / ColumnWidths.Count, ColumnWidths.Count).ToList();
	public void EqualizeRows() => RowHeights = Enumerable.Repeat(Height / RowHeights.Count, RowHeights.Count).ToList();
	/// <summary>Fills the spans left open with equal shares of what the
	/// given ones leave of the total; null when the given spans miss the
	/// total with none left open, or when a span comes out under 50 mm.</summary>
	public static List<double> FillMissingSpans(IList<double?> spans, int count, double total) {
		List<double?> values = Enumerable.Range(0, count).Select(index => index < spans.Count ? spans[index] : null).ToList();
		double known = values.Where(value => value.HasValue).Sum(value => value!.Value);
		int missing = values.Count(value => !value.HasValue);
		// With 3000 mm total, spans [1000, null, null] give 1000 to each open span.
		double fallback = missing > 0 ? (total - known) / missing : 0;
		// With every span given, they must match the total within 1 mm.
		if (missing == 0 && Math.Abs(known - total) > 1) return null;
		List<double> result = values.Select(value => value.GetValueOrDefault(fallback)).ToList();
		// Given spans that overshoot the total leave the open ones negative, which this check
		// rejects.
		return result.All(value => value >= 50) ? result : null;
	}
	public static List<double> CumulativeOffsets(IList<double> spans) { List<double> retval = new(); double offset = 0;
		// Gives the interior boundaries only: spans [1000, 1200, 800] give [1000, 2200].
		for (int index = 0; index < spans.Count - 1; index++) { offset += spans[index]; retval.Add(offset); }
		return retval; }
	/// <summary>The spans between the interior offsets, skipping any offset
	/// less than 50 mm from the one before.</summary>
	public static List<double> ComputeSpans(IEnumerable<double> offsets, double total) {
		// Offsets within 50 mm of either edge are dropped before spans are built.
		List<double> interior = offsets.Where(offset => offset > 50 && offset < total - 50).OrderBy(offset => offset).ToList();
		List<double> spans = new();
		double last = 0;
		foreach (double offset in interior) {
			if (offset - last >= 50) { spans.Add(offset - last); last = offset; }
		}
		// The last span is never checked against 50 mm, though the edge filter keeps it above 50.
		spans.Add(total - last);
		return spans;
	}
	/// <summary>
	/// The grid a curtain scan found (metres): its width and height, a column between each pair of vertical
	/// mullions and a row between each pair of horizontal ones (from the bottom), all cells glass, every
	/// mullion of the median width found (150 deep).
	/// </summary>
	public static FacadeGrid FromScan(BoxFitting.CurtainResult scan) {
		FacadeGrid grid = new() { Width = Math.Round(scan.Width * 1000), Height = Math.Round((scan.RightX - scan.LeftX) * 1000) };
		grid.ColumnWidths = ComputeSpans(scan.VerticalMullions.Select(x => x * 1000), grid.Width);
		grid.RowHeights = ComputeSpans(scan.HorizontalMullions.Select(z => z * 1000), grid.Height);
		grid.Cells = Enumerable.Repeat("Glass", grid.ColumnWidths.Count * grid.RowHeights.Count).ToList();
		string mullion = double.IsNaN(scan.MedianMullionWidth) ? "R50x150" : new Section { Width = Math.Round(scan.MedianMullionWidth * 1000), Height = 150 }.ToCode();
		grid.VerticalMullions = Enumerable.Repeat(mullion, grid.ColumnWidths.Count + 1).ToList();
		grid.HorizontalMullions = Enumerable.Repeat(mullion, grid.RowHeights.Count + 1).ToList();
		return grid;
	}

	public override string ToString()
		=> string.Create(CultureInfo.InvariantCulture, $"{Width:0} x {Height:0} mm, base +{BaseOffset:0}, columns [{JoinValues(ColumnWidths)}], rows [{JoinValues(RowHeights)}], cells [{string.Join(",", Cells)}], vertical mullions [{string.Join(',', VerticalMullions)}], horizontal [{string.Join(',', HorizontalMullions)}], face offset {FaceOffset():0}, handles {HandleDepth:0}");

	private static string JoinValues(IEnumerable<double> values)
		=> string.Join(",", values.Select(value => value.ToString("0", CultureInfo.InvariantCulture)));
}
