/*
 * Draws a sample storey two ways: as a side section scaled to the heights of the current level and
 * its neighbours, and as a plan of the same sample. Both show how the four view-range planes in
 * the settings sort each item into cut, seen, beyond, overhead or not drawn. The constructor reads
 * the levels and builds the sample items once, with elevations relative to the current level. Each
 * render calls Layout to rebuild the screen mapping, then draws the section, the plan and the info
 * box. Classify is the one rule behind both drawings, hit-testing and plan draw order. Dragging a
 * plane line writes a new offset into the settings and raises Changed.
 */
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
		/// <summary>
		/// Kind changes the result only in a few places: stairs and floors in Classify, and windows
		/// and stairs in the drawing code.
		/// </summary>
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

		/// <summary>
		/// The five results of Classify; plan paint order comes from Rank, not from the order
		/// declared here.
		/// </summary>
		private enum Visibility2
		{
			Cut,
			Seen,
			Beyond,
			Overhead,
			NotDrawn
		}

		/// <summary>
		/// One sample element. Bottom and Top are elevations relative to the current level. Spans
		/// are rectangles in section space, with x along the sample width and y as elevation. Shape
		/// is the plan footprint in sample coordinates.
		/// </summary>
		private sealed class SectionItem
		{
			public string Label;

			public ElementKind Kind;

			public double Bottom;

			public double Top;

			/// <summary>
			/// Can be empty: items added without section spans appear only in the plan and can
			/// never be hit in the section.
			/// </summary>
			public Rect[] Spans;

			public Geometry Shape;

			/// <summary>
			/// Compared by reference. All stair steps share one object, so pointing at one step
			/// highlights the whole flight.
			/// </summary>
			public object Group;
		}

		/// <summary>
		/// Sample extent in model units. SampleWidth maps across both drawings, and SampleDepth
		/// maps down the plan.
		/// </summary>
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

		/// <summary>
		/// -1 when no drag is active; otherwise the plane index (0 to 3) picked on mouse down.
		/// </summary>
		private int dragIndex = -1;

		private SectionItem hovered;

		private bool showOutlines = true;

		/// <summary>
		/// Screen bands written by Layout; they are only valid after Layout has run for the current
		/// size.
		/// </summary>
		private double sectionTop;

		private double sectionBottom;

		private double planTop;

		private double planBottom;

		private double infoTop;

		/// <summary>
		/// Brushes and pens are frozen so the static instances can be shared by every render.
		/// </summary>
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

		/// <summary>
		/// Horizontal scale and elevation range, also written by Layout and read by ToX, ToY and
		/// FromY.
		/// </summary>
		private double scaleX;

		private double minElevation;

		private double maxElevation;

		/// <summary>
		/// Raised after a drag changes a range offset. MovePlane does not invalidate the view
		/// itself.
		/// </summary>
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

		/// <summary>
		/// The levels are read once here, so later changes to the level list are not picked up by
		/// this instance.
		/// </summary>
		public SectionView(PlanViewRangeSettings settings)
		{
			this.settings = settings;
			base.ClipToBounds = true;
			PlanViewRangeSettings.LevelInfo current = settings.GetCurrentLevel();
			PlanViewRangeSettings.LevelInfo above = settings.GetAboveLevel();
			// The level below is the highest level more than 0.5 under the current one. Without a
			// current level there is no below level, and levelElevation falls back to 0.
			PlanViewRangeSettings.LevelInfo below = ((current == null) ? null : (from level in settings.Levels
				where level.Elevation < current.Elevation - 0.5
				orderby level.Elevation descending
				select level).FirstOrDefault());
			levelElevation = current?.Elevation ?? 0.0;
			// The storey height is clamped to 2400..8000, with 3000 when there is no neighbour.
			// For example, a level 12000 above gives 8000, and one 1000 above gives 2400.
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

		/// <summary>
		/// Item order matters: HitItem in the section returns the last match, so later items win
		/// where spans overlap. With heightAbove 3000, floorAboveBottom is 2800 and the ceiling is
		/// min(2700, 2350) = 2350.
		/// </summary>
		private void BuildSample()
		{
			double floorAboveBottom = heightAbove - 200.0;
			double ceilingHeight = Math.Min(2700.0, floorAboveBottom - 450.0);
			AddItem("Floor of the level below", ElementKind.Floor, 0.0 - heightBelow - 200.0, 0.0 - heightBelow, Box(0.0, 0.0, SampleWidth, SampleDepth), new double[][] { Span(0.0, SampleWidth) });
			AddItem("Armchair on the level below", ElementKind.Furniture, 0.0 - heightBelow, 0.0 - heightBelow + 800.0, Box(4400.0, 1800.0, 5200.0, 2600.0), new double[][] { Span(4400.0, 5200.0) });
			AddItem("Raised floor on the level below (150)", ElementKind.Floor, 0.0 - heightBelow, 0.0 - heightBelow + 150.0, Box(4300.0, 2700.0, 5700.0, 3200.0), new double[][] { Span(5300.0, 5700.0) });
			// The plan shape has a 2000 by 2000 hole cut out. The section spans skip x 4000 to
			// 6000, so the level below shows through the gap.
			AddItem("Floor of this level (with an opening)", ElementKind.Floor, -200.0, 0.0, Subtract(Box(0.0, 0.0, SampleWidth, SampleDepth), Box(4000.0, 1400.0, 6000.0, 3400.0)), new double[][]
			{
				Span(0.0, 4000.0),
				Span(6000.0, SampleWidth)
			});
			AddItem("Wall", ElementKind.Wall, 0.0, floorAboveBottom, Group(Box(0.0, 0.0, 200.0, 1400.0), Box(0.0, 3000.0, 200.0, SampleDepth)), new double[][] { Span(0.0, 200.0) });
			AddItem("Window (sill 900, head 2100)", ElementKind.Window, 900.0, 2100.0, Box(0.0, 1400.0, 200.0, 3000.0), new double[][] { Span(0.0, 200.0) });
			// These two wall parts share the window's footprint but have no section spans, so they
			// appear only in the plan.
			AddItem("Wall under the window", ElementKind.Wall, 0.0, 900.0, Box(0.0, 1400.0, 200.0, 3000.0));
			AddItem("Wall over the window", ElementKind.Wall, 2100.0, floorAboveBottom, Box(0.0, 1400.0, 200.0, 3000.0));
			AddItem("Wall", ElementKind.Wall, 0.0, floorAboveBottom, Box(9800.0, 0.0, SampleWidth, SampleDepth), new double[][] { Span(9800.0, SampleWidth) });
			AddItem("Desk (750 high)", ElementKind.Furniture, 0.0, 750.0, Box(1000.0, 3300.0, 2400.0, 4200.0), new double[][] { Span(1000.0, 2400.0) });
			AddItem("Low wall (1000 high)", ElementKind.Wall, 0.0, 1000.0, Box(3000.0, 0.0, 3150.0, 2400.0), new double[][] { Span(3000.0, 3150.0) });
			AddItem("Floor of the level above", ElementKind.Floor, floorAboveBottom, heightAbove, Subtract(Box(0.0, 0.0, SampleWidth, SampleDepth), Box(6900.0, 400.0, 9700.0, 1400.0)), new double[][]
			{
				Span(0.0, 6900.0),
				Span(9700.0, SampleWidth)
			});
			AddItem("Beam under the floor above", ElementKind.Beam, floorAboveBottom - 450.0, floorAboveBottom, Box(5200.0, 0.0, 5500.0, SampleDepth), new double[][] { Span(5200.0, 5500.0) });
			AddItem("Ceiling", ElementKind.Ceiling, ceilingHeight, ceilingHeight + 30.0, Box(200.0, 0.0, 6900.0, SampleDepth), new double[][] { Span(200.0, 6900.0) });
			AddItem("Duct above the ceiling", ElementKind.Duct, ceilingHeight + 60.0, Math.Min(ceilingHeight + 310.0, floorAboveBottom - 10.0), Box(3500.0, 0.0, 4100.0, SampleDepth), new double[][] { Span(3500.0, 4100.0) });
			AddItem("Light under the ceiling", ElementKind.Light, ceilingHeight - 80.0, ceilingHeight, Box(1200.0, 1600.0, 1800.0, 2200.0), new double[][] { Span(1200.0, 1800.0) });
			// Aims for risers near 180 high, with at least 10. For heightAbove 3000: round(16.67)
			// = 17 risers, each 176.47 high, with treads of 164.7 over a 2800 run.
			int riserCount = Math.Max(10, (int)Math.Round(heightAbove / 180.0));
			double riserHeight = heightAbove / riserCount;
			double treadLength = 2800.0 / riserCount;
			object group = new object();
			// Creates riserCount - 1 steps. Each step starts where the previous one ends, and the
			// last top sits one riser below the floor above.
			for (int i = 1; i < riserCount; i++)
			{
				double treadStart = 6900.0 + (i - 1) * treadLength;
				double stepTop = i * riserHeight;
				AddItem("Stair to the level above", ElementKind.Stair, stepTop - riserHeight, stepTop, Box(treadStart, 400.0, treadStart + treadLength, 1400.0), new double[][] { Span(treadStart, treadStart + treadLength) }).Group = group;
			}
		}

		/// <summary>
		/// Freezes the shape, which is why ShapeOnPlan must clone it. Each section entry needs two
		/// values, from and to. WPF Rect throws on a negative width or height, so from must not
		/// exceed to and bottom must not exceed top.
		/// </summary>
		private SectionItem AddItem(string label, ElementKind kind, double bottom, double top, Geometry shape, params double[][] section)
		{
			shape.Freeze();
			SectionItem item = new SectionItem();
			item.Label = label;
			item.Kind = kind;
			item.Bottom = bottom;
			item.Top = top;
			item.Shape = shape;
			item.Spans = (from s in section
				select new Rect(s[0], bottom, s[1] - s[0], top - bottom)).ToArray();
			items.Add(item);
			return item;
		}

		/// <summary>
		/// A section span as a two-element array, read by AddItem as start and end x.
		/// </summary>
		private static double[] Span(double from, double to)
		{
			return new double[2] { from, to };
		}

		private static Geometry Box(double minX, double minY, double maxX, double maxY)
		{
			return new RectangleGeometry(new Rect(minX, minY, maxX - minX, maxY - minY));
		}

		/// <summary>
		/// A shape with the hole taken out; used for floors with openings.
		/// </summary>
		private static Geometry Subtract(Geometry shape, Geometry hole)
		{
			return new CombinedGeometry(GeometryCombineMode.Exclude, shape, hole);
		}

		private static Geometry Group(Geometry first, Geometry second)
		{
			GeometryGroup geometryGroup = new GeometryGroup();
			geometryGroup.Children.Add(first);
			geometryGroup.Children.Add(second);
			return geometryGroup;
		}

		/// <summary>
		/// Converts a plane's absolute elevation from the settings into a height relative to the
		/// current level. Indexes: 0 Top, 1 Cut, 2 Bottom, 3 View depth.
		/// </summary>
		private double PlaneHeight(int planeIndex)
		{
			return settings.GetRangeValue(planeIndex) - levelElevation;
		}

		/// <summary>
		/// Every test uses a 0.5 tolerance, and the cut-crossing test comes first in both plan
		/// types. An item must pass more than 0.5 beyond the cut on both sides to count as cut, so
		/// one whose top equals the cut is not cut. Example with cut 1200 and bottom 0: the window
		/// (900 to 2100) is Cut and the desk (0 to 750) is Seen.
		/// </summary>
		private Visibility2 Classify(SectionItem item, out string reason)
		{
			double top = PlaneHeight(0);
			double cut = PlaneHeight(1);
			double bottom = PlaneHeight(2);
			double depth = PlaneHeight(3);
			if (item.Bottom < cut - 0.5 && item.Top > cut + 0.5)
			{
				reason = ((item.Kind == ElementKind.Stair) ? "the cut plane crosses this step: the stair is drawn up to here and ends with the cut mark (break line)." : "the cut plane crosses it: drawn with thick CUT lines (and its cut pattern).");
				return Visibility2.Cut;
			}
			// A ceiling plan looks up: only items above the cut plane and reaching no higher than
			// Top are drawn.
			if (settings.IsCeilingPlanView)
			{
				if (item.Top <= cut + 0.5)
				{
					reason = "it is under the cut plane, and a ceiling plan looks UP: not drawn.";
					return Visibility2.NotDrawn;
				}
				if (item.Bottom <= top + 0.5)
				{
					reason = "above the cut plane and under Top: seen looking up, thin lines (unless something lower covers it, as the ceiling covers the duct).";
					return Visibility2.Seen;
				}
				reason = "above Top: not drawn.";
				return Visibility2.NotDrawn;
			}
			// From here on, the rules are for a floor plan. This branch covers items that start at
			// or above the cut plane.
			if (item.Bottom >= cut - 0.5)
			{
				if (item.Kind == ElementKind.Stair && item.Bottom <= top + 0.5)
				{
					reason = "a stair above the cut plane: Revit draws these steps DASHED (<Overhead> lines) after the cut mark.";
					return Visibility2.Overhead;
				}
				reason = "above the cut plane: a floor plan looks DOWN from the cut plane, so it is not drawn.";
				return Visibility2.NotDrawn;
			}
			// The item lies wholly below the cut; it counts as seen once its top reaches the
			// Bottom plane.
			if (item.Top >= bottom - 0.5)
			{
				reason = "under the cut plane, its top at or above Bottom: seen, thin lines (unless something higher covers it).";
				return Visibility2.Seen;
			}
			// The item lies between Bottom and View depth; only floors and stairs stay visible
			// there.
			if (item.Top >= depth - 0.5)
			{
				if (item.Kind == ElementKind.Floor || item.Kind == ElementKind.Stair)
				{
					reason = "under Bottom but above View depth: floors, stairs and ramps there get the <Beyond> line style (seen only through openings).";
					return Visibility2.Beyond;
				}
				reason = "under Bottom: not drawn (between Bottom and View depth Revit draws only floors, stairs and ramps).";
				return Visibility2.NotDrawn;
			}
			reason = "under the View depth: not drawn.";
			return Visibility2.NotDrawn;
		}

		/// <summary>
		/// The elevation range spans from 450 under the level below to 300 over the level above.
		/// Four fixed strips totalling 142 px are reserved for the headings, info box and legend.
		/// The plan takes true-scale depth but at most 40%. Example: 1130 by 600 gives scaleX 0.1,
		/// shared height 458, plan min(440, 183.2) and section from 26 to 300.8.
		/// </summary>
		private void Layout()
		{
			double width = Math.Max(100.0, base.ActualWidth);
			scaleX = (width - LeftMargin - RightMargin) / SampleWidth;
			minElevation = 0.0 - heightBelow - 450.0;
			maxElevation = heightAbove + 300.0;
			double sharedHeight = Math.Max(120.0, base.ActualHeight - 26.0 - 26.0 - 46.0 - 44.0);
			double planHeight = Math.Min(SampleDepth * scaleX, sharedHeight * 0.4);
			sectionTop = 26.0;
			sectionBottom = sectionTop + sharedHeight - planHeight;
			planTop = sectionBottom + 26.0;
			planBottom = planTop + planHeight;
			infoTop = planBottom + 8.0;
		}

		private double ToX(double x)
		{
			return LeftMargin + x * scaleX;
		}

		/// <summary>
		/// Maps maxElevation to sectionTop and minElevation to sectionBottom. FromY is its exact
		/// inverse.
		/// </summary>
		private double ToY(double elevation)
		{
			return sectionTop + (sectionBottom - sectionTop) * (1.0 - (elevation - minElevation) / (maxElevation - minElevation));
		}

		private double FromY(double y)
		{
			return minElevation + (1.0 - (y - sectionTop) / (sectionBottom - sectionTop)) * (maxElevation - minElevation);
		}

		/// <summary>
		/// Keeps values inside the picture, so planes and items beyond the range are drawn at its
		/// edge.
		/// </summary>
		private double Clamp(double elevation)
		{
			return Math.Max(minElevation, Math.Min(maxElevation, elevation));
		}

		/// <summary>
		/// Uses the same x scale as the section so the columns line up. The y scale is set
		/// separately, so the plan can be stretched.
		/// </summary>
		private Transform PlanTransform()
		{
			return new MatrixTransform(scaleX, 0.0, 0.0, (planBottom - planTop) / SampleDepth, LeftMargin, planTop);
		}

		/// <summary>
		/// Runs Layout first because mouse events can come before a render at the current size. The
		/// section band gets 8 px of slack. The nearest plane within 7 px wins, and on a tie the
		/// lower index wins. Unlimited planes cannot be dragged. Clamping lets a plane beyond the
		/// range be grabbed at the edge.
		/// </summary>
		private int HitPlane(double y)
		{
			Layout();
			if (y < sectionTop - 8.0 || y > sectionBottom + 8.0)
			{
				return -1;
			}
			int result = -1;
			double nearestDistance = 7.0;
			for (int i = 0; i < 4; i++)
			{
				if (!(settings.Ranges[i].LevelKind == "unlimited"))
				{
					double distance = Math.Abs(ToY(Clamp(PlaneHeight(i))) - y);
					if (distance < nearestDistance)
					{
						nearestDistance = distance;
						result = i;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// In the section, spans are tested in list order and the last match wins, so not-drawn
		/// items can be hovered there. In the plan, only drawn items are tested, in paint order, so
		/// the topmost painted shape wins.
		/// </summary>
		private SectionItem HitItem(Point position)
		{
			Layout();
			if (position.Y >= sectionTop && position.Y <= sectionBottom)
			{
				Point location = new Point((position.X - LeftMargin) / scaleX, FromY(position.Y));
				return items.LastOrDefault((SectionItem item) => item.Spans.Any((Rect r) => r.Contains(location)));
			}
			if (position.Y >= planTop && position.Y <= planBottom)
			{
				Point point = new Point((position.X - LeftMargin) / scaleX, (position.Y - planTop) / (planBottom - planTop) * SampleDepth);
				return DrawOrder().Where(IsDrawn).LastOrDefault((SectionItem item) => item.Shape.FillContains(point));
			}
			return null;
		}

		/// <summary>
		/// Plane i is clamped between its neighbours: no higher than plane i-1 and no lower than
		/// plane i+1, all as absolute elevations. The new offset is target minus (current value
		/// minus current offset). With snapping it is rounded to 10, so base 0 and target 1234 give
		/// 1230; otherwise it is rounded to 1.
		/// </summary>
		private void MovePlane(int planeIndex, double target, bool snap)
		{
			double upperLimit = ((planeIndex == 0) ? double.PositiveInfinity : settings.GetRangeValue(planeIndex - 1));
			target = Math.Max((planeIndex == 3) ? double.NegativeInfinity : settings.GetRangeValue(planeIndex + 1), Math.Min(upperLimit, target));
			PlanViewRangeSettings.PlaneRangeSetting range = settings.Ranges[planeIndex];
			double offset = target - (settings.GetRangeValue(planeIndex) - range.Offset);
			range.Offset = (snap ? (Math.Round(offset / 10.0) * 10.0) : Math.Round(offset));
			Changed?.Invoke();
		}

		/// <summary>
		/// Items are ordered by visibility rank, then by height. A floor plan sorts by Top
		/// ascending, so higher items paint over lower ones. A ceiling plan sorts by -Bottom, so
		/// lower items paint over higher ones.
		/// </summary>
		private IEnumerable<SectionItem> DrawOrder()
		{
			return items.OrderBy(DrawRank).ThenBy(DrawHeight);
		}

		/// <summary>
		/// Below 300 by 260 px, only the background is painted.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Background, null, new Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight));
			if (!(base.ActualHeight < 260.0 || base.ActualWidth < 300.0))
			{
				Layout();
				DrawSection(dc);
				DrawPlan(dc);
				DrawInfo(dc);
			}
		}

		private static Brush FillFor(Visibility2 visibility)
		{
			switch (visibility)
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

		private static Pen PenFor(Visibility2 visibility)
		{
			switch (visibility)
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

		/// <summary>
		/// Rect(Point, Point) normalises the corners. Anything thinner than 2 px, such as a
		/// 30-thick ceiling at small scale, becomes a 2 px strip centred on the original.
		/// </summary>
		private Rect ToScreen(Rect span)
		{
			Rect result = new Rect(new Point(ToX(span.Left), ToY(Clamp(span.Bottom))), new Point(ToX(span.Right), ToY(Clamp(span.Top))));
			if (!(result.Height < 2.0))
			{
				return result;
			}
			return new Rect(result.X, result.Y - 1.0, result.Width, 2.0);
		}

		/// <summary>
		/// Draw order: range bands, then all items (not-drawn ones pale and dotted), then hover
		/// highlights, level lines, zone labels and finally the plane lines, so the planes stay on
		/// top.
		/// </summary>
		private void DrawSection(DrawingContext dc)
		{
			double actualWidth = base.ActualWidth;
			double left = ToX(0.0);
			double right = ToX(SampleWidth);
			double top = Clamp(PlaneHeight(0));
			double cut = Clamp(PlaneHeight(1));
			double bottom = Clamp(PlaneHeight(2));
			double depth = Clamp(PlaneHeight(3));
			// Accepts the two elevations in either order.
			Rect RangeRect(double from, double to)
			{
				return new Rect(new Point(left, ToY(Math.Max(from, to))), new Point(right, ToY(Math.Min(from, to))));
			}
			DrawText(dc, "SIDE SECTION of a sample storey (not your model), at your levels' heights", 6.0, 4.0, 11.0, Brushes.Black, bold: true);
			if (settings.IsCeilingPlanView)
			{
				dc.DrawRectangle(OutsideBand, null, RangeRect(cut, minElevation));
				dc.DrawRectangle(DrawnBand, null, RangeRect(top, cut));
				dc.DrawRectangle(OutsideBand, null, RangeRect(maxElevation, top));
			}
			else
			{
				dc.DrawRectangle(OutsideBand, null, RangeRect(maxElevation, cut));
				dc.DrawRectangle(DrawnBand, null, RangeRect(cut, bottom));
				dc.DrawRectangle(HiddenBand, null, RangeRect(bottom, depth));
				dc.DrawRectangle(OutsideBand, null, RangeRect(depth, minElevation));
			}
			foreach (SectionItem item in items)
			{
				Visibility2 visibility = Classify(item, out string _);
				Rect[] spans = item.Spans;
				foreach (Rect span in spans)
				{
					Rect rect = ToScreen(span);
					dc.DrawRectangle(FillFor(visibility), (visibility == Visibility2.NotDrawn) ? NotDrawnPen : OutlinePen, rect);
					// A drawn window gets a centre line, separating it from the filled wall spans.
					if (item.Kind == ElementKind.Window && visibility != Visibility2.NotDrawn)
					{
						dc.DrawLine(SeenPen, new Point(rect.Left + rect.Width / 2.0, rect.Top), new Point(rect.Left + rect.Width / 2.0, rect.Bottom));
					}
				}
			}
			if (hovered != null)
			{
				foreach (SectionItem hoveredItem in items.Where((SectionItem candidate) => IsSameGroup(candidate, hovered)))
				{
					Rect[] spans = hoveredItem.Spans;
					foreach (Rect span in spans)
					{
						dc.DrawRectangle(null, HighlightPen, ToScreen(span));
					}
				}
			}
			(double, string, bool)[] levelLines = new (double, string, bool)[3]
			{
				(0.0 - heightBelow, belowName, false),
				(0.0, settings.GetCurrentLevel()?.Name ?? "?", true),
				(heightAbove, aboveName, false)
			};
			for (int i = 0; i < levelLines.Length; i++)
			{
				(double, string, bool) levelLine = levelLines[i];
				double height = levelLine.Item1;
				string name = levelLine.Item2;
				bool isCurrent = levelLine.Item3;
				double y = ToY(height);
				dc.DrawLine(LevelPen, new Point(4.0, y), new Point(actualWidth - RightMargin, y));
				DrawText(dc, Truncate(name, 18), 6.0, y - 15.0, 11.0, isCurrent ? Brushes.Black : Brushes.DimGray, isCurrent);
				DrawText(dc, isCurrent ? "this view" : LengthUnits.FormatLengthWithUnit(levelElevation + height), 6.0, y + 1.0, 10.0, Brushes.Gray);
			}
			if (settings.IsCeilingPlanView)
			{
				DrawZoneLabel(dc, top, cut, "seen looking up");
				DrawZoneLabel(dc, cut, minElevation, "not drawn");
			}
			else
			{
				DrawZoneLabel(dc, maxElevation, cut, "not drawn (above the cut)");
				DrawZoneLabel(dc, cut, bottom, "drawn: cut + seen");
				DrawZoneLabel(dc, bottom, depth, "floors / stairs only: <Beyond>");
				DrawZoneLabel(dc, depth, minElevation, "not drawn");
			}
			// Label y positions already used. Labels for Top and Cut sit above their lines, and
			// those for Bottom and Depth sit below. A label moves 15 px outward until it is at
			// least 15 px from every earlier one.
			List<double> labelYs = new List<double>();
			for (int j = 0; j < 4; j++)
			{
				bool unlimited = settings.Ranges[j].LevelKind == "unlimited";
				double planeHeight = PlaneHeight(j);
				double lineY = ToY(Clamp(planeHeight));
				// A plane beyond the range is still drawn at the clamped edge, but dashed like an
				// unlimited plane, and its label carries an arrow.
				bool offPicture = !unlimited && (planeHeight > maxElevation || planeHeight < minElevation);
				Pen pen = new Pen(new SolidColorBrush(ViewRangeWindow.LayerColors[j]), (j == 1) ? 3.0 : 2.0);
				pen.DashStyle = ((unlimited || offPicture) ? new DashStyle(new double[2] { 3.0, 3.0 }, 0.0) : null);
				dc.DrawLine(pen, new Point(left - 8.0, lineY), new Point(actualWidth - RightMargin, lineY));
				string label = PlanViewRangeSettings.PlaneNames[j] + "  " + (unlimited ? "Unlimited" : (Signed(planeHeight) + (offPicture ? ((planeHeight > maxElevation) ? "  ▲ off the picture" : "  ▼ off the picture") : "")));
				if (j == 1)
				{
					label += (settings.IsCeilingPlanView ? "   ▲ looking up" : "   ▼ looking down");
				}
				bool labelBelow = j == 2 || j == 3;
				double labelY = lineY + (labelBelow ? 3 : (-17));
				while (labelYs.Any((double placedY) => Math.Abs(placedY - labelY) < 15.0))
				{
					labelY += (labelBelow ? 15 : (-15));
				}
				labelYs.Add(labelY);
				DrawRightLabel(dc, label, actualWidth - RightMargin - 4.0, labelY, ViewRangeWindow.LayerColors[j]);
			}
			dc.DrawRectangle(null, FramePen, new Rect(new Point(left, sectionTop), new Point(right, sectionBottom)));
		}

		/// <summary>
		/// The sign is chosen before rounding and the magnitude is rounded to whole units.
		/// </summary>
		private static string Signed(double value)
		{
			return ((value >= 0.0) ? "+" : "−") + LengthUnits.FormatLengthWithUnit(Math.Abs(Math.Round(value)));
		}

		/// <summary>
		/// The label is skipped when the band is under 14 px tall. It is placed at sample x 2650,
		/// with a translucent backing.
		/// </summary>
		private void DrawZoneLabel(DrawingContext dc, double from, double to, string text)
		{
			double topY = ToY(Math.Max(from, to));
			double bottomY = ToY(Math.Min(from, to));
			if (!(bottomY - topY < 14.0))
			{
				FormattedText formattedText = MakeText(text, 10.0, Brushes.DimGray, bold: false);
				dc.DrawRectangle(LabelBackground, null, new Rect(ToX(2650.0) - 3.0, (topY + bottomY) / 2.0 - 7.0, formattedText.Width + 6.0, formattedText.Height));
				dc.DrawText(formattedText, new Point(ToX(2650.0), (topY + bottomY) / 2.0 - 7.0));
			}
		}

		/// <summary>
		/// The clip keeps stretched shapes inside the frame and is popped at the end. Seen and
		/// Beyond shapes are filled with the background, so later items in DrawOrder cover earlier
		/// ones. Overhead shapes are left unfilled so the lines beneath stay visible.
		/// </summary>
		private void DrawPlan(DrawingContext dc)
		{
			double left = ToX(0.0);
			double right = ToX(SampleWidth);
			DrawText(dc, settings.IsCeilingPlanView ? "WHAT THE CEILING PLAN SHOWS (looking up from the cut plane)" : "WHAT THE PLAN SHOWS (looking down from the cut plane)", 6.0, planTop - 20.0, 11.0, Brushes.Black, bold: true);
			Rect rect = new Rect(new Point(left, planTop), new Point(right, planBottom));
			dc.DrawRectangle(Background, FramePen, rect);
			dc.PushClip(new RectangleGeometry(rect));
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
					dc.DrawGeometry(Background, BeyondPen, geometry);
					break;
				case Visibility2.Seen:
					dc.DrawGeometry(Background, SeenPen, geometry);
					break;
				case Visibility2.Overhead:
					dc.DrawGeometry(null, OverheadPen, geometry);
					break;
				case Visibility2.Cut:
				{
					// A cut step is drawn as seen, then crossed by a zig-zag break mark across its
					// bounds, running past them by 2 px at each end.
					if (item.Kind == ElementKind.Stair)
					{
						dc.DrawGeometry(Background, SeenPen, geometry);
						double x = (bounds.Left + bounds.Right) / 2.0;
						double markHalfWidth = bounds.Width * 0.6 + 4.0;
						double y = (bounds.Top + bounds.Bottom) / 2.0;
						StreamGeometry streamGeometry = new StreamGeometry();
						using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
						{
							streamGeometryContext.BeginFigure(new Point(x - markHalfWidth, bounds.Bottom + 2.0), isFilled: false, isClosed: false);
							streamGeometryContext.LineTo(new Point(x - markHalfWidth / 3.0, y + 4.0), isStroked: true, isSmoothJoin: false);
							streamGeometryContext.LineTo(new Point(x + markHalfWidth / 3.0, y - 4.0), isStroked: true, isSmoothJoin: false);
							streamGeometryContext.LineTo(new Point(x + markHalfWidth, bounds.Top - 2.0), isStroked: true, isSmoothJoin: false);
						}
						dc.DrawGeometry(null, BreakPen, streamGeometry);
					}
					else if (item.Kind == ElementKind.Window)
					{
						dc.DrawGeometry(Background, SeenPen, geometry);
						dc.DrawLine(CutPen, new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Top));
						dc.DrawLine(CutPen, new Point(bounds.Left, bounds.Bottom), new Point(bounds.Right, bounds.Bottom));
					}
					else
					{
						dc.DrawGeometry(CutPatternFill, CutPen, geometry);
					}
					break;
				}
				}
				// Every drawn window gets a centre line, in the beyond pen only when it is beyond.
				if (item.Kind == ElementKind.Window)
				{
					dc.DrawLine((visibility == Visibility2.Beyond) ? BeyondPen : SeenPen, new Point(bounds.Left + bounds.Width / 2.0, bounds.Top), new Point(bounds.Left + bounds.Width / 2.0, bounds.Bottom));
				}
			}
			// Not-drawn outlines are painted after every drawn item, unfilled, so they show even
			// under covering shapes.
			if (showOutlines)
			{
				foreach (SectionItem notDrawnItem in items.Where(IsNotDrawn))
				{
					dc.DrawGeometry(null, NotDrawnPen, ShapeOnPlan(notDrawnItem, transform));
				}
			}
			if (hovered != null)
			{
				foreach (SectionItem hoveredItem in items.Where(IsHoveredGroup))
				{
					dc.DrawGeometry(null, HighlightPen, ShapeOnPlan(hoveredItem, transform));
				}
			}
			dc.Pop();
		}

		/// <summary>
		/// The stored shape is frozen and cannot take a Transform, so a clone carries the plan
		/// transform.
		/// </summary>
		private static Geometry ShapeOnPlan(SectionItem item, Transform transform)
		{
			Geometry shape = item.Shape.Clone();
			shape.Transform = transform;
			return shape;
		}

		/// <summary>
		/// The message is capped at two lines and trimmed with an ellipsis to fit the 38 px box.
		/// The legend wraps to a new row when the next entry would pass the right edge.
		/// </summary>
		private void DrawInfo(DrawingContext dc)
		{
			double boxWidth = base.ActualWidth - RightMargin - 6.0;
			string text;
			if (hovered != null)
			{
				Classify(hovered, out string reason);
				// A stair step shows only its top height, because all the steps share one label.
				text = ((hovered.Kind == ElementKind.Stair) ? ("Stair to the level above (this step at " + Signed(hovered.Top) + ")") : (hovered.Label + " (" + Signed(hovered.Bottom) + " to " + Signed(hovered.Top) + ")")) + ": " + reason;
			}
			else
			{
				text = "Point at an object (in the section or the plan) to see why it is drawn that way. Drag the coloured lines up and down (Shift: no 10 mm snap).";
			}
			FormattedText formattedText = MakeText(text, 11.5, Brushes.Black, hovered != null);
			formattedText.MaxTextWidth = Math.Max(50.0, boxWidth - 12.0);
			formattedText.MaxLineCount = 2;
			formattedText.Trimming = TextTrimming.CharacterEllipsis;
			dc.DrawRectangle(InfoBackground, FramePen, new Rect(6.0, infoTop, boxWidth, 38.0));
			dc.DrawText(formattedText, new Point(12.0, infoTop + 3.0));
			double x = 6.0;
			double y = infoTop + 46.0;
			(Visibility2, string)[] legend = new (Visibility2, string)[5]
			{
				(Visibility2.Cut, "Cut: thick lines"),
				(Visibility2.Seen, "Seen: thin lines"),
				(Visibility2.Beyond, "<Beyond> lines"),
				(Visibility2.Overhead, "Overhead: dashed"),
				(Visibility2.NotDrawn, "Not drawn (dotted only here)")
			};
			for (int i = 0; i < legend.Length; i++)
			{
				(Visibility2, string) entry = legend[i];
				Visibility2 visibility = entry.Item1;
				FormattedText legendText = MakeText(entry.Item2, 10.5, Brushes.DimGray, bold: false);
				if (x + 44.0 + legendText.Width > base.ActualWidth - 6.0)
				{
					x = 6.0;
					y += 18.0;
				}
				dc.DrawRectangle(FillFor(visibility), null, new Rect(x, y + 2.0, 10.0, 10.0));
				dc.DrawLine(PenFor(visibility), new Point(x + 14.0, y + 7.0), new Point(x + 38.0, y + 7.0));
				dc.DrawText(legendText, new Point(x + 42.0, y));
				x += 42.0 + legendText.Width + 16.0;
			}
		}

		/// <summary>
		/// True for the same item, or for two items sharing a non-null Group.
		/// </summary>
		private static bool IsSameGroup(SectionItem item, SectionItem other)
		{
			if (item != other)
			{
				object group = item.Group;
				if (group != null)
				{
					return group == other.Group;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// maxLength must be at least 1, or Substring throws.
		/// </summary>
		private static string Truncate(string text, int maxLength)
		{
			if (text.Length > maxLength)
			{
				// The result keeps maxLength characters in total, counting the ellipsis.
				return text.Substring(0, maxLength - 1) + "…";
			}
			return text;
		}

		private static void DrawRightLabel(DrawingContext dc, string text, double right, double y, Color color)
		{
			FormattedText formattedText = MakeText(text, 11.0, new SolidColorBrush(color), bold: true);
			dc.DrawRectangle(LabelBackground, null, new Rect(right - formattedText.Width - 3.0, y, formattedText.Width + 6.0, formattedText.Height));
			dc.DrawText(formattedText, new Point(right - formattedText.Width, y));
		}

		private static void DrawText(DrawingContext dc, string text, double x, double y, double size, Brush brush, bool bold = false)
		{
			dc.DrawText(MakeText(text, size, brush, bold), new Point(x, y));
		}

		/// <summary>
		/// Uses a fixed pixels-per-dip of 1.25 rather than the monitor's value.
		/// </summary>
		private static FormattedText MakeText(string text, double size, Brush brush, bool bold)
		{
			return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, brush, 1.25);
		}

		private static Brush Frozen(Color color)
		{
			SolidColorBrush solidColorBrush = new SolidColorBrush(color);
			solidColorBrush.Freeze();
			return solidColorBrush;
		}

		/// <summary>
		/// A dash of 0 leaves the pen solid. Any positive dash gives a dash-and-gap pattern.
		/// </summary>
		private static Pen MakePen(Brush brush, double thickness, double dash = 0.0, double gap = 0.0)
		{
			Pen pen = new Pen(brush, thickness);
			if (dash > 0.0)
			{
				pen.DashStyle = new DashStyle(new double[2] { dash, gap }, 0.0);
			}
			pen.Freeze();
			return pen;
		}

		/// <summary>
		/// Capturing the mouse keeps move and up events coming while the pointer leaves the control
		/// mid-drag.
		/// </summary>
		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			dragIndex = HitPlane(e.GetPosition(this).Y);
			if (dragIndex >= 0)
			{
				CaptureMouse();
			}
		}

		/// <summary>
		/// Always ends any drag, even when none had started.
		/// </summary>
		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			dragIndex = -1;
			ReleaseMouseCapture();
		}

		private void OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (hovered != null)
			{
				hovered = null;
				InvalidateVisual();
			}
		}

		/// <summary>
		/// During a drag, the pointer y is turned back into an absolute elevation for MovePlane,
		/// with no limit at the picture edge. Holding Shift turns snapping off. When not dragging,
		/// a plane under the pointer takes priority over items, and a redraw happens only when the
		/// hovered item changes.
		/// </summary>
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			Point position = e.GetPosition(this);
			if (dragIndex >= 0)
			{
				MovePlane(dragIndex, FromY(position.Y) + levelElevation, (Keyboard.Modifiers & ModifierKeys.Shift) == 0);
				return;
			}
			bool onPlane = HitPlane(position.Y) >= 0;
			base.Cursor = (onPlane ? Cursors.SizeNS : Cursors.Arrow);
			SectionItem item = (onPlane ? null : HitItem(position));
			if (item != hovered)
			{
				hovered = item;
				InvalidateVisual();
			}
		}

		private bool IsDrawn(SectionItem item)
		{
			return Classify(item, out string _) != Visibility2.NotDrawn;
		}

		/// <summary>
		/// Beyond paints first and not-drawn last, so cut and overhead lines end up over seen
		/// shapes.
		/// </summary>
		private static int Rank(Visibility2 item)
		{
			return item switch
			{
				Visibility2.Beyond => 0, 
				Visibility2.Seen => 1, 
				Visibility2.Cut => 2, 
				Visibility2.Overhead => 3, 
				_ => 4, 
			};
		}

		private int DrawRank(SectionItem item)
		{
			return Rank(Classify(item, out string _));
		}

		private double DrawHeight(SectionItem item)
		{
			if (!settings.IsCeilingPlanView)
			{
				return item.Top;
			}
			return 0.0 - item.Bottom;
		}

		private bool IsNotDrawn(SectionItem item)
		{
			return Classify(item, out string _) == Visibility2.NotDrawn;
		}

		private bool IsHoveredGroup(SectionItem item)
		{
			return IsSameGroup(item, hovered);
		}
	}
