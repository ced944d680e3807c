/*
 * Holds one window's sizes in millimetres, its grid of rows and cells as comma- and bar-separated
 * text, its frame, sash, sill and hood settings, and its flip flags. Derived properties parse that
 * text into clamped column counts and checked cell codes, which DesignKey and ToString print.
 * ToData writes every public field as Name=value pairs, and FromData reads them back onto a fresh
 * instance by reflection. Adding, renaming or retyping a public field therefore changes the stored
 * text format.
 */
using System;
using System.Linq;
using System.Reflection;
using WindowGeometry;

namespace TormeTia.Revit.Services
{
	internal sealed class WindowSizes
	{
		public double Width;

		public double Height;

		public double RoughWidth;

		public double RoughHeight;

		public double FrameOffset;

		public bool SillOut;

		public bool SillIn;

		public bool Hood;

		/// <summary>
		/// When true, ApplyFacing turns the window to face against the given facing vector instead
		/// of along it.
		/// </summary>
		public bool FlipFacing;

		public bool FlipHand;

		public WindowLayout AdvancedGrid
		{
			get
			{
				return WindowLayout.FromJson(this.Advanced);
			}
		}

		public int[] ColumnsOf
		{
			get
			{
				// There is one count per row for Rows rows. A missing or unparsable entry gives 1,
				// and other entries are clamped to 1..8, so RowColumns "2, 12" with Rows 3 gives
				// [2, 8, 1]. A negative Rows makes Enumerable.Range throw.
				string[] entries = (this.RowColumns ?? "").Split(',', global::System.StringSplitOptions.None);
				return global::System.Linq.Enumerable.ToArray<int>(global::System.Linq.Enumerable.Select<int, int>(global::System.Linq.Enumerable.Range(0, this.Rows), (int index) => (index >= entries.Length || !int.TryParse(entries[index].Trim(), out int columns)) ? 1 : global::System.Math.Max(1, global::System.Math.Min(8, columns))));
			}
		}

		public string[] CellKinds
		{
			get
			{
				// There is one code per cell, in row order, for as many cells as ColumnsOf sums
				// to. A missing code, or one not in WindowLayout2.TypeCodes after trimming,
				// becomes FIX. With ColumnsOf [2, 1] and only two codes, the third cell is FIX.
				string[] codes = global::System.Linq.Enumerable.ToArray<string>(global::System.Linq.Enumerable.Select<string, string>(((this.Cells ?? "").Split(',', global::System.StringSplitOptions.None)), s => s.Trim()));
				return global::System.Linq.Enumerable.ToArray<string>(global::System.Linq.Enumerable.Select<int, string>(global::System.Linq.Enumerable.Range(0, global::System.Linq.Enumerable.Sum(this.ColumnsOf)), (int index) => (index >= codes.Length || !global::System.Linq.Enumerable.Contains<string>(WindowLayout2.TypeCodes, codes[index])) ? "FIX" : codes[index]));
			}
		}

		public string WidthsOf(int row)
		{
			// There is one '|'-separated segment per row, and a row past the last segment gets an
			// empty string.
			string[] rows = (this.ColumnWidths ?? "").Split('|', global::System.StringSplitOptions.None);
			if (row >= rows.Length)
			{
				return "";
			}
			return rows[row];
		}

		public string DesignKey
		{
			get
			{
				global::System.Globalization.CultureInfo invariantCulture = global::System.Globalization.CultureInfo.InvariantCulture;
				// The key covers the grid, cell kinds, alignment, handle and sill and hood flags,
				// but not Width, Height or the frame widths. ";S" is always appended, and ";A"
				// plus the raw Advanced text is appended only when AdvancedGrid is non-null.
				string text = "window:R{0};C{1};H{2};W{3};K{4};F{5};T{6}{7}{8}{9};P{10}";
				return string.Format(invariantCulture, text, new object[]
				{
					this.Rows,
					string.Join<int>(",", this.ColumnsOf),
					this.RowHeights,
					this.ColumnWidths,
					string.Join(",", this.CellKinds),
					this.FrameAlign,
					this.Handle ? 1 : 0,
					this.SillOut ? 1 : 0,
					this.SillIn ? 1 : 0,
					this.Hood ? 1 : 0,
					4
				}) + ";S" + ((this.AdvancedGrid == null) ? "" : (";A" + this.Advanced));
			}
		}

		public string ToData()
		{
			// Each public field becomes Name=value in invariant culture, joined by ';'. Inside
			// values, ';' turns into ',' and '=' into ':' so FromData's splitting holds, which
			// means those characters do not come back as written.
			return string.Join(";", global::System.Linq.Enumerable.Select<global::System.Reflection.FieldInfo, string>(typeof(WindowSizes).GetFields(), (global::System.Reflection.FieldInfo f) => f.Name + "=" + global::System.Convert.ToString(f.GetValue(this), global::System.Globalization.CultureInfo.InvariantCulture).Replace(";", ",").Replace("=", ":")));
		}

		public static WindowSizes FromData(string data)
		{
			WindowSizes windowSizes = new WindowSizes();
			foreach (string piece in (data ?? "").Split(';', global::System.StringSplitOptions.None))
			{
				// The object starts from the field defaults. Pieces with no '=' after the first
				// character, and names that match no public field, are skipped.
				int separator = piece.IndexOf('=');
				if (separator > 0)
				{
					global::System.Reflection.FieldInfo field = typeof(WindowSizes).GetField(piece.Substring(0, separator));
					if (!(field == null))
					{
						try
						{
							// A value that fails conversion with FormatException leaves its field
							// at the default, so "Rows=abc" keeps Rows at 1.
							field.SetValue(windowSizes, global::System.Convert.ChangeType(piece.Substring(separator + 1), field.FieldType, global::System.Globalization.CultureInfo.InvariantCulture));
						}
						catch (global::System.FormatException)
						{
						}
					}
				}
			}
			return windowSizes;
		}

		public override string ToString()
		{
			global::System.Globalization.CultureInfo invariantCulture = global::System.Globalization.CultureInfo.InvariantCulture;
			// Lengths are rounded to whole millimetres in invariant culture, and the advanced grid
			// is appended only when Advanced is non-empty.
			string text = "'{0}' {1} {2:0} x {3:0} (rough {4:0} x {5:0}, frame L {6:0} R {7:0} T {8:0} B {9:0}) mm, sill {10:0}, rows {11} cols [{12}] heights '{13}' widths '{14}' cells [{15}], thick {16:0} {17}+{18:0}, mullion {19:0}, sash {20:0} x {21:0}, sill out {22} in {23} hood {24}, flip facing {25} hand {26}";
			return string.Format(invariantCulture, text, new object[]
			{
				this.Name,
				this.Kind,
				this.Width,
				this.Height,
				this.RoughWidth,
				this.RoughHeight,
				this.FrameLeft,
				this.FrameRight,
				this.FrameTop,
				this.FrameBottom,
				this.Sill,
				this.Rows,
				string.Join<int>(",", this.ColumnsOf),
				this.RowHeights,
				this.ColumnWidths,
				string.Join(",", this.CellKinds),
				this.FrameDepth,
				this.FrameAlign,
				this.FrameOffset,
				this.MullionWidth,
				this.SashWidth,
				this.SashThickness,
				this.SillOut,
				this.SillIn,
				this.Hood,
				this.FlipFacing,
				this.FlipHand
			}) + (string.IsNullOrEmpty(this.Advanced) ? "" : (", advanced grid " + this.Advanced));
		}

		/// <summary>
		/// These initialisers are what a new instance has, and what FromData leaves in any field it
		/// does not set.
		/// </summary>
		public double FrameLeft = 60.0;

		public double FrameRight = 60.0;

		public double FrameTop = 60.0;

		public double FrameBottom = 60.0;

		public double Sill = 900.0;

		public string Kind = "FIX";

		public int Rows = 1;

		public string RowColumns = "1";

		public string RowHeights = "";

		public string ColumnWidths = "";

		public string Cells = "FIX";

		public double FrameDepth = 80.0;

		public string FrameAlign = "Center";

		public double MullionWidth = 60.0;

		public double SashWidth = 55.0;

		public double SashThickness = 55.0;

		public bool Handle = true;

		public double SillOutProjection = 50.0;

		public double SillOutThickness = 30.0;

		public double SillOutExtension = 30.0;

		public double SillInProjection = 30.0;

		public double SillInThickness = 25.0;

		public double SillInExtension = 20.0;

		public double HoodProjection = 80.0;

		public double HoodThickness = 40.0;

		public double HoodExtension = 50.0;

		public string Name = "";

		public string Advanced = "";
	}
}
