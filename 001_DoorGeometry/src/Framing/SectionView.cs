using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WindowGeometry;

namespace Framing;

using Geometry = System.Windows.Media.Geometry;

internal sealed class SectionView : FrameworkElement
	{
		private enum ElementKind
		{
			Floor,
			Wall,
			Window,
			Furniture,
			Ceiling,
			Beam,
			Duct,
			Light,
			Stair
		}

		private enum Visibility2
		{
			Cut,
			Seen,
			Beyond,
			Overhead,
			NotDrawn
		}

		private sealed class SectionItem
		{
			public string Label;

			public ElementKind Kind;

			public double Bottom;

			public double Top;

			public Rect[] Spans;

			public Geometry Shape;

			public object Group;
		}

		private const double SampleWidth = 10000.0;

		private const double SampleDepth = 4400.0;

		private const double LeftMargin = 118.0;

		private const double RightMargin = 12.0;

		private readonly PlanViewRangeSettings settings;

		private readonly List<SectionItem> items = new List<SectionItem>();

		private readonly double levelElevation;

		private readonly double heightAbove;

		private readonly double heightBelow;

		private readonly string belowName;

		private readonly string aboveName;

		private int dragIndex = -1;

		private SectionItem hovered;

		private bool showOutlines = true;

		private double sectionTop;

		private double sectionBottom;

		private double planTop;

		private double planBottom;

		private double infoTop;

		private static readonly Brush CutFill = Frozen(Color.FromRgb(232, 92, 80));

		private static readonly Brush SeenFill = Frozen(Color.FromRgb(72, 88, 110));

		private static readonly Brush BeyondFill = Frozen(Color.FromRgb(160, 178, 205));

		private static readonly Brush OverheadFill = Frozen(Color.FromRgb(150, 105, 205));

		private static readonly Brush NotDrawnFill = Frozen(Color.FromRgb(222, 225, 230));

		private static readonly Brush CutPatternFill = Frozen(Color.FromRgb(150, 150, 150));

		private static readonly Brush InfoBackground = Frozen(Color.FromRgb(248, 249, 251));

		private static readonly Brush LabelBackground = Frozen(Color.FromArgb(215, 255, 255, 255));

		private static readonly Brush Background = Brushes.White;

		private static readonly Brush DrawnBand = Frozen(Color.FromArgb(40, 30, 150, 70));

		private static readonly Brush HiddenBand = Frozen(Color.FromArgb(28, 30, 110, 200));

		private static readonly Brush OutsideBand = Frozen(Color.FromArgb(18, 0, 0, 0));

		private static readonly Pen CutPen = MakePen(Brushes.Black, 2.6);

		private static readonly Pen SeenPen = MakePen(Brushes.Black, 1.0);

		private static readonly Pen BeyondPen = MakePen(Frozen(Color.FromRgb(125, 125, 125)), 1.0);

		private static readonly Pen OverheadPen = MakePen(Brushes.Black, 1.1, 6.0, 4.0);

		private static readonly Pen NotDrawnPen = MakePen(Frozen(Color.FromRgb(160, 166, 178)), 1.0, 1.5, 3.0);

		private static readonly Pen HighlightPen = MakePen(Frozen(Color.FromRgb(255, 190, 0)), 3.0);

		private static readonly Pen OutlinePen = MakePen(Frozen(Color.FromArgb(120, 0, 0, 0)), 0.6);

		private static readonly Pen LevelPen = MakePen(Brushes.Gray, 1.0, 6.0, 4.0);

		private static readonly Pen FramePen = MakePen(Brushes.Gainsboro, 1.0);

		private static readonly Pen BreakPen = MakePen(Brushes.Black, 1.6);

		private double scaleX;

		private double minElevation;

		private double maxElevation;

		public event Action Changed;

		public bool ShowOutlines
		{
			get
			{
				return showOutlines;
			}
			set
			{
				showOutlines = value;
				InvalidateVisual();
			}
		}

		public SectionView(PlanViewRangeSettings settings)
		{
			this.settings = settings;
			base.ClipToBounds = true;
			PlanViewRangeSettings.LevelInfo current = settings.GetCurrentLevel();
			PlanViewRangeSettings.LevelInfo above = settings.GetAboveLevel();
			// The level below is the highest one lying more than 0.5 under the current level, so
			// levels at the same elevation are ignored.
			PlanViewRangeSettings.LevelInfo below = ((current == null) ? null : (from h in settings.Levels
				where h.Elevation < current.Elevation - 0.5
				orderby h.Elevation descending
				select h).FirstOrDefault());
			levelElevation = current?.Elevation ?? 0.0;
			// The storey height is clamped to the range 2400–8000, falling back to 3000 when there
			// is no neighbouring level. This keeps the sample geometry below inside sensible
			// proportions. For example, a 12000 gap is drawn as 8000.
			heightAbove = Math.Max(2400.0, Math.Min(8000.0, (above != null) ? (above.Elevation - levelElevation) : 3000.0));
			heightBelow = Math.Max(2400.0, Math.Min(8000.0, (below != null) ? (levelElevation - below.Elevation) : 3000.0));
			aboveName = above?.Name ?? "(no level above)";
			belowName = below?.Name ?? "(no level below)";
			BuildSample();
			base.MouseLeftButtonDown += OnMouseDown;
			base.MouseLeftButtonUp += OnMouseUp;
			base.MouseLeave += OnMouseLeave;
			base.MouseMove += OnMouseMove;
		}

		private void BuildSample()
		{
			double num = heightAbove;
			double num2 = num - 200.0;
			// The ceiling sits at 2700, or lower if the storey is short, so that 450 still remains
			// for the beam zone under the floor above. For example, with heightAbove 3000 the
			// ceiling is at min(2700, 2350) = 2350.
			double num3 = Math.Min(2700.0, num2 - 450.0);
			AddItem("Floor of the level below", ElementKind.Floor, 0.0 - heightBelow - 200.0, 0.0 - heightBelow, Box(0.0, 0.0, 10000.0, 4400.0), new double[][] { Span(0.0, 10000.0) });
			AddItem("Armchair on the level below", ElementKind.Furniture, 0.0 - heightBelow, 0.0 - heightBelow + 800.0, Box(4400.0, 1800.0, 5200.0, 2600.0), new double[][] { Span(4400.0, 5200.0) });
			AddItem("Raised floor on the level below (150)", ElementKind.Floor, 0.0 - heightBelow, 0.0 - heightBelow + 150.0, Box(4300.0, 2700.0, 5700.0, 3200.0), new double[][] { Span(5300.0, 5700.0) });
			AddItem("Floor of this level (with an opening)", ElementKind.Floor, -200.0, 0.0, Subtract(Box(0.0, 0.0, 10000.0, 4400.0), Box(4000.0, 1400.0, 6000.0, 3400.0)), new double[][]
			{
				Span(0.0, 4000.0),
				Span(6000.0, 10000.0)
			});
			AddItem("Wall", ElementKind.Wall, 0.0, num2, Group(Box(0.0, 0.0, 200.0, 1400.0), Box(0.0, 3000.0, 200.0, 4400.0)), new double[][] { Span(0.0, 200.0) });
			AddItem("Window (sill 900, head 2100)", ElementKind.Window, 900.0, 2100.0, Box(0.0, 1400.0, 200.0, 3000.0), new double[][] { Span(0.0, 200.0) });
			AddItem("Wall under the window", ElementKind.Wall, 0.0, 900.0, Box(0.0, 1400.0, 200.0, 3000.0));
			AddItem("Wall over the window", ElementKind.Wall, 2100.0, num2, Box(0.0, 1400.0, 200.0, 3000.0));
			AddItem("Wall", ElementKind.Wall, 0.0, num2, Box(9800.0, 0.0, 10000.0, 4400.0), new double[][] { Span(9800.0, 10000.0) });
			AddItem("Desk (750 high)", ElementKind.Furniture, 0.0, 750.0, Box(1000.0, 3300.0, 2400.0, 4200.0), new double[][] { Span(1000.0, 2400.0) });
			AddItem("Low wall (1000 high)", ElementKind.Wall, 0.0, 1000.0, Box(3000.0, 0.0, 3150.0, 2400.0), new double[][] { Span(3000.0, 3150.0) });
			AddItem("Floor of the level above", ElementKind.Floor, num2, num, Subtract(Box(0.0, 0.0, 10000.0, 4400.0), Box(6900.0, 400.0, 9700.0, 1400.0)), new double[][]
			{
				Span(0.0, 6900.0),
				Span(9700.0, 10000.0)
			});
			AddItem("Beam under the floor above", ElementKind.Beam, num2 - 450.0, num2, Box(5200.0, 0.0, 5500.0, 4400.0), new double[][] { Span(5200.0, 5500.0) });
			AddItem("Ceiling", ElementKind.Ceiling, num3, num3 + 30.0, Box(200.0, 0.0, 6900.0, 4400.0), new double[][] { Span(200.0, 6900.0) });
			AddItem("Duct above the ceiling", ElementKind.Duct, num3 + 60.0, Math.Min(num3 + 310.0, num2 - 10.0), Box(3500.0, 0.0, 4100.0, 4400.0), new double[][] { Span(3500.0, 4100.0) });
			AddItem("Light under the ceiling", ElementKind.Light, num3 - 80.0, num3, Box(1200.0, 1600.0, 1800.0, 2200.0), new double[][] { Span(1200.0, 1800.0) });
			// There are at least 10 risers, each about 180 high. For example, 3000 / 180 ≈ 17
			// risers of about 176.5, spread over a 2800-long run. The loop adds one step fewer
			// than the riser count, so the final riser lands at the floor above.
			int num7 = Math.Max(10, (int)Math.Round(num / 180.0));
			double num8 = num / (double)num7;
			double num9 = 2800.0 / (double)num7;
			// All stair steps share one group object, so hovering any single step highlights the
			// whole stair.
			object group = new object();
			for (int i = 1; i < num7; i++)
			{
				double num10 = 6900.0 + (double)(i - 1) * num9;
				double num11 = (double)i * num8;
				AddItem("Stair to the level above", ElementKind.Stair, num11 - num8, num11, Box(num10, 400.0, num10 + num9, 1400.0), new double[][] { Span(num10, num10 + num9) }).Group = group;
			}
		}

		private SectionItem AddItem(string label, ElementKind kind, double bottom, double top, Geometry shape, params double[][] section)
		{
			// The shape is frozen once here, because it is cloned for every draw in ShapeOnPlan.
			shape.Freeze();
			SectionItem item = new SectionItem();
			item.Label = label;
			item.Kind = kind;
			item.Bottom = bottom;
			item.Top = top;
			item.Shape = shape;
			// Spans are section rectangles in sample units: x runs along the 10000 width and y is
			// elevation. Items given no spans appear only in the plan, not in the section.
			item.Spans = (from s in section
				select new Rect(s[0], bottom, s[1] - s[0], top - bottom)).ToArray();
			SectionItem sectionItem = item;
			items.Add(sectionItem);
			return sectionItem;
		}

		private static double[] Span(double aa, double ab)
		{
			return new double[2] { aa, ab };
		}

		private static Geometry Box(double aa, double ab, double ac, double ad)
		{
			return new RectangleGeometry(new Rect(aa, ab, ac - aa, ad - ab));
		}

		private static Geometry Subtract(Geometry aa, Geometry ab)
		{
			return new CombinedGeometry(GeometryCombineMode.Exclude, aa, ab);
		}

		private static Geometry Group(Geometry aa, Geometry ab)
		{
			GeometryGroup geometryGroup = new GeometryGroup();
			geometryGroup.Children.Add(aa);
			geometryGroup.Children.Add(ab);
			return geometryGroup;
		}

		private double PlaneHeight(int aa)
		{
			return settings.GetRangeValue(aa) - levelElevation;
		}

		private Visibility2 Classify(SectionItem aa, out string ab)
		{
			double num = PlaneHeight(0);
			double num2 = PlaneHeight(1);
			double num3 = PlaneHeight(2);
			double num4 = PlaneHeight(3);
			// The 0.5 tolerance means an item whose bottom or top lies on the cut plane, within
			// half a unit, is not cut; it falls through to the above/below rules instead.
			if (aa.Bottom < num2 - 0.5 && aa.Top > num2 + 0.5)
			{
				ab = ((aa.Kind == ElementKind.Stair) ? "the cut plane crosses this step: the stair is drawn up to here and ends with the cut mark (break line)." : "the cut plane crosses it: drawn with thick CUT lines (and its cut pattern).");
				return Visibility2.Cut;
			}
			// The flag is used here as the looking-up case: when set, only items above the cut
			// plane and reaching no higher than Top are drawn. Every string and layout branch in
			// this class treats it the same way, so flipping one place alone would make the
			// picture contradict its labels.
			if (settings.IsFloorPlanView)
			{
				if (aa.Top <= num2 + 0.5)
				{
					ab = "it is under the cut plane, and a ceiling plan looks UP: not drawn.";
					return Visibility2.NotDrawn;
				}
				if (aa.Bottom <= num + 0.5)
				{
					ab = "above the cut plane and under Top: seen looking up, thin lines (unless something lower covers it, as the ceiling covers the duct).";
					return Visibility2.Seen;
				}
				ab = "above Top: not drawn.";
				return Visibility2.NotDrawn;
			}
			// From here on the view looks down. Anything starting at or above the cut plane is
			// hidden, except stair steps that start no higher than Top, which are shown as
			// overhead.
			if (aa.Bottom >= num2 - 0.5)
			{
				if (aa.Kind == ElementKind.Stair && aa.Bottom <= num + 0.5)
				{
					ab = "a stair above the cut plane: Revit draws these steps DASHED (<Overhead> lines) after the cut mark.";
					return Visibility2.Overhead;
				}
				ab = "above the cut plane: a floor plan looks DOWN from the cut plane, so it is not drawn.";
				return Visibility2.NotDrawn;
			}
			// Seen needs only the top to reach the Bottom plane; the item may extend below it. For
			// example, with Bottom at 0 the 750 desk top is seen, while a floor whose top is at 0
			// also counts as seen.
			if (aa.Top >= num3 - 0.5)
			{
				ab = "under the cut plane, its top at or above Bottom: seen, thin lines (unless something higher covers it).";
				return Visibility2.Seen;
			}
			// Between Bottom and View depth, only floors and stairs survive, as Beyond; any other
			// kind is dropped even if it would be visible.
			if (aa.Top >= num4 - 0.5)
			{
				if (aa.Kind == ElementKind.Floor || aa.Kind == ElementKind.Stair)
				{
					ab = "under Bottom but above View depth: floors, stairs and ramps there get the <Beyond> line style (seen only through openings).";
					return Visibility2.Beyond;
				}
				ab = "under Bottom: not drawn (between Bottom and View depth Revit draws only floors, stairs and ramps).";
				return Visibility2.NotDrawn;
			}
			ab = "under the View depth: not drawn.";
			return Visibility2.NotDrawn;
		}

		private void Layout()
		{
			double num = Math.Max(100.0, base.ActualWidth);
			scaleX = (num - 118.0 - 12.0) / 10000.0;
			minElevation = 0.0 - heightBelow - 450.0;
			maxElevation = heightAbove + 300.0;
			// The margins taken off the height (top title, gap, plan title, info box) must match
			// the offsets used further down in Layout and DrawInfo. The 120 minimum keeps the
			// section visible on small controls.
			double num2 = Math.Max(120.0, base.ActualHeight - 26.0 - 26.0 - 46.0 - 44.0);
			// The plan keeps the sample's 10000:4400 aspect ratio, but never takes more than 40%
			// of the shared height.
			double num3 = Math.Min(4400.0 * scaleX, num2 * 0.4);
			sectionTop = 26.0;
			sectionBottom = sectionTop + num2 - num3;
			planTop = sectionBottom + 26.0;
			planBottom = planTop + num3;
			infoTop = planBottom + 8.0;
		}

		private double ToX(double aa)
		{
			return 118.0 + aa * scaleX;
		}

		private double ToY(double aa)
		{
			// Maps elevation to screen Y with up pointing up. minElevation maps to sectionBottom
			// and maxElevation to sectionTop. FromY is its exact inverse.
			return sectionTop + (sectionBottom - sectionTop) * (1.0 - (aa - minElevation) / (maxElevation - minElevation));
		}

		private double FromY(double aa)
		{
			return minElevation + (1.0 - (aa - sectionTop) / (sectionBottom - sectionTop)) * (maxElevation - minElevation);
		}

		private double Clamp(double aa)
		{
			return Math.Max(minElevation, Math.Min(maxElevation, aa));
		}

		private Transform PlanTransform()
		{
			return new MatrixTransform(scaleX, 0.0, 0.0, (planBottom - planTop) / 4400.0, 118.0, planTop);
		}

		private int HitPlane(double aa)
		{
			Layout();
			if (aa < sectionTop - 8.0 || aa > sectionBottom + 8.0)
			{
				return -1;
			}
			int result = -1;
			double num = 7.0;
			for (int i = 0; i < 4; i++)
			{
				if (!(settings.Ranges[i].LevelKind == "unlimited"))
				{
					// Unlimited planes cannot be grabbed. The rest are hit-tested at their clamped
					// screen position, within 7 pixels, with the nearest plane winning.
					double num2 = Math.Abs(ToY(Clamp(PlaneHeight(i))) - aa);
					if (num2 < num)
					{
						num = num2;
						result = i;
					}
				}
			}
			return result;
		}

		private SectionItem HitItem(Point aa)
		{
			Layout();
			if (aa.Y >= sectionTop && aa.Y <= sectionBottom)
			{
				Point location = new Point((aa.X - 118.0) / scaleX, FromY(aa.Y));
				// The last matching item in insertion order wins. Items added later, such as the
				// window over its wall, therefore take the hover.
				return items.LastOrDefault((SectionItem item) => item.Spans.Any((Rect r) => r.Contains(location)));
			}
			if (aa.Y >= planTop && aa.Y <= planBottom)
			{
				Point point = new Point((aa.X - 118.0) / scaleX, (aa.Y - planTop) / (planBottom - planTop) * 4400.0);
				// The hit test uses the same order as drawing, and LastOrDefault picks the topmost
				// painted shape. Not-drawn items are excluded even though their outlines may be
				// visible.
				return DrawOrder().Where(IsDrawn).LastOrDefault((SectionItem item) => item.Shape.FillContains(point));
			}
			return null;
		}

		private void MovePlane(int aa, double ab, bool ac)
		{
			// The planes keep their order Top ≥ Cut ≥ Bottom ≥ View depth. The new value is
			// clamped between the neighbouring planes, so dragging one plane can never push past
			// another. Plane 0 has no upper limit and plane 3 no lower limit.
			double num = ((aa == 0) ? double.PositiveInfinity : settings.GetRangeValue(aa - 1));
			ab = Math.Max((aa == 3) ? double.NegativeInfinity : settings.GetRangeValue(aa + 1), Math.Min(num, ab));
			PlanViewRangeSettings.PlaneRangeSetting range = settings.Ranges[aa];
			// Only the offset is stored. The base is recovered as the current absolute value minus
			// the current offset. For example, with value 3200 and offset 200 the base is 3000, so
			// a target of 3350 gives an offset of 350.
			double num2 = ab - (settings.GetRangeValue(aa) - range.Offset);
			// Snaps to 10 units unless Shift is held; otherwise it rounds to whole units.
			range.Offset = (ac ? (Math.Round(num2 / 10.0) * 10.0) : Math.Round(num2));
			Changed?.Invoke();
		}

		private IEnumerable<SectionItem> DrawOrder()
		{
			// Items are painted back to front: Beyond, Seen, Cut, Overhead, then NotDrawn. Within
			// each rank they are sorted by height, so nearer items paint over farther ones. In the
			// looking-down view a higher top is nearer; in the looking-up view a lower bottom is
			// nearer, hence the negated bottom.
			return items.OrderBy(DrawRank).ThenBy(DrawHeight);
		}

		protected override void OnRender(DrawingContext aa)
		{
			aa.DrawRectangle(Background, null, new Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight));
			// Below this size the layout margins would leave no room, so only the background is
			// painted.
			if (!(base.ActualHeight < 260.0 || base.ActualWidth < 300.0))
			{
				Layout();
				DrawSection(aa);
				DrawPlan(aa);
				DrawInfo(aa);
			}
		}

		private static Brush FillFor(Visibility2 aa)
		{
			switch (aa)
			{
			case Visibility2.Overhead:
				return OverheadFill;
			case Visibility2.Beyond:
				return BeyondFill;
			case Visibility2.Seen:
				return SeenFill;
			case Visibility2.Cut:
				return CutFill;
			default:
				return NotDrawnFill;
			}
		}

		private static Pen PenFor(Visibility2 aa)
		{
			switch (aa)
			{
			case Visibility2.Overhead:
				return OverheadPen;
			case Visibility2.Beyond:
				return BeyondPen;
			case Visibility2.Seen:
				return SeenPen;
			case Visibility2.Cut:
				return CutPen;
			default:
				return NotDrawnPen;
			}
		}

		private Rect ToScreen(Rect aa)
		{
			Rect result = new Rect(new Point(ToX(aa.Left), ToY(Clamp(aa.Bottom))), new Point(ToX(aa.Right), ToY(Clamp(aa.Top))));
			// Very thin spans, such as the 30 ceiling, are widened to 2 pixels centred on their
			// line so they stay visible and can be hovered.
			if (!(result.Height < 2.0))
			{
				return result;
			}
			return new Rect(result.X, result.Y - 1.0, result.Width, 2.0);
		}

		private void DrawSection(DrawingContext aa)
		{
			double actualWidth = base.ActualWidth;
			double num = ToX(0.0);
			double num2 = ToX(10000.0);
			double top = Clamp(PlaneHeight(0));
			double cut = Clamp(PlaneHeight(1));
			double bottom = Clamp(PlaneHeight(2));
			double depth = Clamp(PlaneHeight(3));
			Rect RangeRect(double from, double to)
			{
				return new Rect(new Point(num, ToY(Math.Max(from, to))), new Point(num2, ToY(Math.Min(from, to))));
			}
			DrawText(aa, "SIDE SECTION of a sample storey (not your model), at your levels' heights", 6.0, 4.0, 11.0, Brushes.Black, ag: true);
			if (settings.IsFloorPlanView)
			{
				aa.DrawRectangle(OutsideBand, null, RangeRect(cut, minElevation));
				aa.DrawRectangle(DrawnBand, null, RangeRect(top, cut));
				aa.DrawRectangle(OutsideBand, null, RangeRect(maxElevation, top));
			}
			else
			{
				aa.DrawRectangle(OutsideBand, null, RangeRect(maxElevation, cut));
				aa.DrawRectangle(DrawnBand, null, RangeRect(cut, bottom));
				aa.DrawRectangle(HiddenBand, null, RangeRect(bottom, depth));
				aa.DrawRectangle(OutsideBand, null, RangeRect(depth, minElevation));
			}
			foreach (SectionItem item in items)
			{
				Visibility2 visibility = Classify(item, out string _);
				Rect[] spans = item.Spans;
				foreach (Rect aa2 in spans)
				{
					Rect rect = ToScreen(aa2);
					aa.DrawRectangle(FillFor(visibility), (visibility == Visibility2.NotDrawn) ? NotDrawnPen : OutlinePen, rect);
					if (item.Kind == ElementKind.Window && visibility != Visibility2.NotDrawn)
					{
						aa.DrawLine(SeenPen, new Point(rect.Left + rect.Width / 2.0, rect.Top), new Point(rect.Left + rect.Width / 2.0, rect.Bottom));
					}
				}
			}
			if (hovered != null)
			{
				foreach (SectionItem item2 in items.Where((SectionItem ee) => IsSameGroup(ee, hovered)))
				{
					Rect[] spans = item2.Spans;
					foreach (Rect span in spans)
					{
						aa.DrawRectangle(null, HighlightPen, ToScreen(span));
					}
				}
			}
			(double, string, bool)[] array = new (double, string, bool)[3]
			{
				(0.0 - heightBelow, belowName, false),
				(0.0, settings.GetCurrentLevel()?.Name ?? "?", true),
				(heightAbove, aboveName, false)
			};
			for (int i = 0; i < array.Length; i++)
			{
				(double, string, bool) tuple = array[i];
				double item3 = tuple.Item1;
				string text = tuple.Item2;
				bool item4 = tuple.Item3;
				double num3 = ToY(item3);
				aa.DrawLine(LevelPen, new Point(4.0, num3), new Point(actualWidth - 12.0, num3));
				DrawText(aa, Truncate(text, 18), 6.0, num3 - 15.0, 11.0, item4 ? Brushes.Black : Brushes.DimGray, item4);
				DrawText(aa, item4 ? "this view" : LengthUnits.FormatLengthWithUnit(levelElevation + item3), 6.0, num3 + 1.0, 10.0, Brushes.Gray);
			}
			if (settings.IsFloorPlanView)
			{
				DrawZoneLabel(aa, top, cut, "seen looking up");
				DrawZoneLabel(aa, cut, minElevation, "not drawn");
			}
			else
			{
				DrawZoneLabel(aa, maxElevation, cut, "not drawn (above the cut)");
				DrawZoneLabel(aa, cut, bottom, "drawn: cut + seen");
				DrawZoneLabel(aa, bottom, depth, "floors / stairs only: <Beyond>");
				DrawZoneLabel(aa, depth, minElevation, "not drawn");
			}
			List<double> list = new List<double>();
			for (int j = 0; j < 4; j++)
			{
				bool flag = settings.Ranges[j].LevelKind == "unlimited";
				double num5 = PlaneHeight(j);
				double num6 = ToY(Clamp(num5));
				bool flag2 = !flag && (num5 > maxElevation || num5 < minElevation);
				Pen pen = new Pen(new SolidColorBrush(ViewRangeWindow.LayerColors[j]), (j == 1) ? 3.0 : 2.0);
				pen.DashStyle = ((flag || flag2) ? new DashStyle(new double[2] { 3.0, 3.0 }, 0.0) : null);
				Pen pen2 = pen;
				aa.DrawLine(pen2, new Point(num - 8.0, num6), new Point(actualWidth - 12.0, num6));
				string text2 = PlanViewRangeSettings.PlaneNames[j] + "  " + (flag ? "Unlimited" : (Signed(num5) + (flag2 ? ((num5 > maxElevation) ? "  ▲ off the picture" : "  ▼ off the picture") : "")));
				if (j == 1)
				{
					text2 += (settings.IsFloorPlanView ? "   ▲ looking up" : "   ▼ looking down");
				}
				bool flag3 = j == 2 || j == 3;
				// Labels for Bottom and View depth sit below their line; the others sit above it.
				// Each label is shifted in 15-pixel steps until it no longer overlaps one already
				// placed.
				double num7 = num6 + (double)(flag3 ? 3 : (-17));
				while (list.Any((double ac) => Math.Abs(ac - num7) < 15.0))
				{
					num7 += (flag3 ? 15 : (-15));
				}
				list.Add(num7);
				DrawRightLabel(aa, text2, actualWidth - 12.0 - 4.0, num7, ViewRangeWindow.LayerColors[j]);
			}
			aa.DrawRectangle(null, FramePen, new Rect(new Point(num, sectionTop), new Point(num2, sectionBottom)));
		}

		private static string Signed(double aa)
		{
			return ((aa >= 0.0) ? "+" : "−") + LengthUnits.FormatLengthWithUnit(Math.Abs(Math.Round(aa)));
		}

		private void DrawZoneLabel(DrawingContext aa, double ab, double ac, string ad)
		{
			double ac2 = ToY(Math.Max(ab, ac));
			double ac3 = ToY(Math.Min(ab, ac));
			if (!(ac3 - ac2 < 14.0))
			{
				FormattedText formattedText = MakeText(ad, 10.0, Brushes.DimGray, ad: false);
				aa.DrawRectangle(LabelBackground, null, new Rect(ToX(2650.0) - 3.0, (ac2 + ac3) / 2.0 - 7.0, formattedText.Width + 6.0, formattedText.Height));
				aa.DrawText(formattedText, new Point(ToX(2650.0), (ac2 + ac3) / 2.0 - 7.0));
			}
		}

		private void DrawPlan(DrawingContext aa)
		{
			double num = ToX(0.0);
			double num2 = ToX(10000.0);
			DrawText(aa, settings.IsFloorPlanView ? "WHAT THE CEILING PLAN SHOWS (looking up from the cut plane)" : "WHAT THE PLAN SHOWS (looking down from the cut plane)", 6.0, planTop - 20.0, 11.0, Brushes.Black, ag: true);
			Rect rect = new Rect(new Point(num, planTop), new Point(num2, planBottom));
			aa.DrawRectangle(Background, FramePen, rect);
			// Plan shapes can extend past the frame once they are transformed, so drawing is
			// clipped until the matching Pop below.
			aa.PushClip(new RectangleGeometry(rect));
			Transform transform = PlanTransform();
			foreach (SectionItem item in DrawOrder())
			{
				Visibility2 visibility = Classify(item, out string _);
				if (visibility == Visibility2.NotDrawn)
				{
					continue;
				}
				Geometry geometry = ShapeOnPlan(item, transform);
				Rect bounds = geometry.Bounds;
				switch (visibility)
				{
				case Visibility2.Beyond:
					aa.DrawGeometry(Background, BeyondPen, geometry);
					break;
				case Visibility2.Seen:
					aa.DrawGeometry(Background, SeenPen, geometry);
					break;
				case Visibility2.Overhead:
					aa.DrawGeometry(null, OverheadPen, geometry);
					break;
				case Visibility2.Cut:
				{
					if (item.Kind == ElementKind.Stair)
					{
						aa.DrawGeometry(Background, SeenPen, geometry);
						double x = (bounds.Left + bounds.Right) / 2.0;
						double num3 = bounds.Width * 0.6 + 4.0;
						double y = (bounds.Top + bounds.Bottom) / 2.0;
						StreamGeometry streamGeometry = new StreamGeometry();
						using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
						{
							streamGeometryContext.BeginFigure(new Point(x - num3, bounds.Bottom + 2.0), isFilled: false, isClosed: false);
							streamGeometryContext.LineTo(new Point(x - num3 / 3.0, y + 4.0), isStroked: true, isSmoothJoin: false);
							streamGeometryContext.LineTo(new Point(x + num3 / 3.0, y - 4.0), isStroked: true, isSmoothJoin: false);
							streamGeometryContext.LineTo(new Point(x + num3, bounds.Top - 2.0), isStroked: true, isSmoothJoin: false);
						}
						aa.DrawGeometry(null, BreakPen, streamGeometry);
					}
					else if (item.Kind == ElementKind.Window)
					{
						aa.DrawGeometry(Background, SeenPen, geometry);
						aa.DrawLine(CutPen, new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Top));
						aa.DrawLine(CutPen, new Point(bounds.Left, bounds.Bottom), new Point(bounds.Right, bounds.Bottom));
					}
					else
					{
						aa.DrawGeometry(CutPatternFill, CutPen, geometry);
					}
					break;
				}
				}
				if (item.Kind == ElementKind.Window)
				{
					aa.DrawLine((visibility == Visibility2.Beyond) ? BeyondPen : SeenPen, new Point(bounds.Left + bounds.Width / 2.0, bounds.Top), new Point(bounds.Left + bounds.Width / 2.0, bounds.Bottom));
				}
			}
			if (showOutlines)
			{
				foreach (SectionItem item2 in items.Where(IsNotDrawn))
				{
					aa.DrawGeometry(null, NotDrawnPen, ShapeOnPlan(item2, transform));
				}
			}
			if (hovered != null)
			{
				foreach (SectionItem item3 in items.Where(IsHoveredGroup))
				{
					aa.DrawGeometry(null, HighlightPen, ShapeOnPlan(item3, transform));
				}
			}
			aa.Pop();
		}

		private static Geometry ShapeOnPlan(SectionItem aa, Transform ab)
		{
			// The clone keeps the shared frozen shape unchanged when its Transform is set.
			Geometry obj = aa.Shape.Clone();
			obj.Transform = ab;
			return obj;
		}

		private void DrawInfo(DrawingContext aa)
		{
			double num = base.ActualWidth - 12.0 - 6.0;
			string text;
			if (hovered != null)
			{
				Classify(hovered, out string aa2);
				text = ((hovered.Kind == ElementKind.Stair) ? ("Stair to the level above (this step at " + Signed(hovered.Top) + ")") : (hovered.Label + " (" + Signed(hovered.Bottom) + " to " + Signed(hovered.Top) + ")")) + ": " + aa2;
			}
			else
			{
				text = "Point at an object (in the section or the plan) to see why it is drawn that way. Drag the coloured lines up and down (Shift: no 10 mm snap).";
			}
			FormattedText formattedText = MakeText(text, 11.5, Brushes.Black, hovered != null);
			formattedText.MaxTextWidth = Math.Max(50.0, num - 12.0);
			formattedText.MaxLineCount = 2;
			formattedText.Trimming = TextTrimming.CharacterEllipsis;
			aa.DrawRectangle(InfoBackground, FramePen, new Rect(6.0, infoTop, num, 38.0));
			aa.DrawText(formattedText, new Point(12.0, infoTop + 3.0));
			double num2 = 6.0;
			double num3 = infoTop + 46.0;
			(Visibility2, string)[] array = new (Visibility2, string)[5]
			{
				(Visibility2.Cut, "Cut: thick lines"),
				(Visibility2.Seen, "Seen: thin lines"),
				(Visibility2.Beyond, "<Beyond> lines"),
				(Visibility2.Overhead, "Overhead: dashed"),
				(Visibility2.NotDrawn, "Not drawn (dotted only here)")
			};
			for (int i = 0; i < array.Length; i++)
			{
				(Visibility2, string) tuple = array[i];
				Visibility2 item = tuple.Item1;
				FormattedText formattedText2 = MakeText(tuple.Item2, 10.5, Brushes.DimGray, ad: false);
				if (num2 + 44.0 + formattedText2.Width > base.ActualWidth - 6.0)
				{
					num2 = 6.0;
					num3 += 18.0;
				}
				aa.DrawRectangle(FillFor(item), null, new Rect(num2, num3 + 2.0, 10.0, 10.0));
				aa.DrawLine(PenFor(item), new Point(num2 + 14.0, num3 + 7.0), new Point(num2 + 38.0, num3 + 7.0));
				aa.DrawText(formattedText2, new Point(num2 + 42.0, num3));
				num2 += 42.0 + formattedText2.Width + 16.0;
			}
		}

		private static bool IsSameGroup(SectionItem aa, SectionItem ab)
		{
			if (aa != ab)
			{
				object group = aa.Group;
				if (group != null)
				{
					return group == ab.Group;
				}
				return false;
			}
			return true;
		}

		private static string Truncate(string aa, int ab)
		{
			if (aa.Length > ab)
			{
				// The result keeps ab characters in total, counting the ellipsis.
				return aa.Substring(0, ab - 1) + "…";
			}
			return aa;
		}

		private static void DrawRightLabel(DrawingContext aa, string ab, double ac, double ad, Color ae)
		{
			FormattedText formattedText = MakeText(ab, 11.0, new SolidColorBrush(ae), ad: true);
			aa.DrawRectangle(LabelBackground, null, new Rect(ac - formattedText.Width - 3.0, ad, formattedText.Width + 6.0, formattedText.Height));
			aa.DrawText(formattedText, new Point(ac - formattedText.Width, ad));
		}

		private static void DrawText(DrawingContext aa, string ab, double ac, double ad, double ae, Brush af, bool ag = false)
		{
			aa.DrawText(MakeText(ab, ae, af, ag), new Point(ac, ad));
		}

		private static FormattedText MakeText(string aa, double ab, Brush ac, bool ad)
		{
			return new FormattedText(aa, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, ad ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), ab, ac, 1.25);
		}

		private static Brush Frozen(Color aa)
		{
			SolidColorBrush solidColorBrush = new SolidColorBrush(aa);
			solidColorBrush.Freeze();
			return solidColorBrush;
		}

		private static Pen MakePen(Brush aa, double ab, double ac = 0.0, double ad = 0.0)
		{
			Pen pen = new Pen(aa, ab);
			if (ac > 0.0)
			{
				pen.DashStyle = new DashStyle(new double[2] { ac, ad }, 0.0);
			}
			pen.Freeze();
			return pen;
		}

		private void OnMouseDown(object aa, MouseButtonEventArgs ab)
		{
			dragIndex = HitPlane(ab.GetPosition(this).Y);
			if (dragIndex >= 0)
			{
				// Capturing the mouse keeps move events arriving while the drag leaves the
				// control, until the button is released.
				CaptureMouse();
			}
		}

		private void OnMouseUp(object aa, MouseButtonEventArgs ab)
		{
			dragIndex = -1;
			ReleaseMouseCapture();
		}

		private void OnMouseLeave(object aa, MouseEventArgs ab)
		{
			if (hovered != null)
			{
				hovered = null;
				InvalidateVisual();
			}
		}

		private void OnMouseMove(object aa, MouseEventArgs ab)
		{
			Point position = ab.GetPosition(this);
			if (dragIndex >= 0)
			{
				// The mouse Y is converted to a height relative to the level, then made absolute
				// by adding the level elevation, because MovePlane works in the same absolute
				// terms as GetRangeValue.
				MovePlane(dragIndex, FromY(position.Y) + levelElevation, (Keyboard.Modifiers & ModifierKeys.Shift) == 0);
				return;
			}
			bool flag = HitPlane(position.Y) >= 0;
			base.Cursor = (flag ? Cursors.SizeNS : Cursors.Arrow);
			SectionItem item = (flag ? null : HitItem(position));
			if (item != hovered)
			{
				hovered = item;
				InvalidateVisual();
			}
		}

		private bool IsDrawn(SectionItem aa)
		{
			return Classify(aa, out string _) != Visibility2.NotDrawn;
		}

		private static int Rank(Visibility2 aa)
		{
			return aa switch
			{
				Visibility2.Beyond => 0, 
				Visibility2.Seen => 1, 
				Visibility2.Cut => 2, 
				Visibility2.Overhead => 3, 
				_ => 4, 
			};
		}

		private int DrawRank(SectionItem aa)
		{
			return Rank(Classify(aa, out string _));
		}

		private double DrawHeight(SectionItem aa)
		{
			if (!settings.IsFloorPlanView)
			{
				return aa.Top;
			}
			// Negated so that, in the looking-up view, items with a lower bottom sort last and end
			// up on top.
			return 0.0 - aa.Bottom;
		}

		private bool IsNotDrawn(SectionItem aa)
		{
			return Classify(aa, out string _) == Visibility2.NotDrawn;
		}

		private bool IsHoveredGroup(SectionItem aa)
		{
			return IsSameGroup(aa, hovered);
		}
	}
