/*
 * Draws a door's geometry as a WPF element, in one of three modes picked by ViewMode: "Vertical"
 * gives a vertical section, "Plan" gives a plan, and any other value gives an elevation.
 * ViewBounds sets the model-space rectangle for the current mode, and Scale fits that rectangle
 * into the element, then multiplies by zoom. OnRender turns DimensionsHidden into a thread-static
 * label flag for the length of one DrawView pass. Every DrawBox call paints a rectangle and also
 * records its four corners as snap points. The mouse handlers change the pan, the zoom and the
 * hover point, then request a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DoorGeometry;
using WindowGeometry;
using TormeTia.Revit.Services;

namespace Accounts
{
	internal sealed partial class DoorSectionView : FrameworkElement
	{
		/// <summary>
		/// When true, DrawDimension draws no arrows, and OnRender stops DrawLabel text for that
		/// render pass.
		/// </summary>
		public bool DimensionsHidden;

		private void DrawDimension(DrawingContext dc, Point from, Point to, double offset, string text, Brush brush)
		{
			bool showDimensions = !this.DimensionsHidden;
			if (showDimensions)
			{
				ArrowRenderer.DrawArrow(dc, from, to, offset, text, brush);
			}
		}

		private bool IsPlanView()
		{
			return this.ViewMode == "Plan";
		}

		/// <summary>
		/// Adds the handler without a lock. It combines the handler with a snapshot of the field,
		/// and CompareExchange stores the result only if the field still holds that snapshot. If
		/// another thread changed the field first, the loop retries from the value that thread
		/// stored.
		/// </summary>
		public void SubscribeStateChanged(Action<bool> handler)
		{
			Action<bool> action = this.stateChanged;
			Action<bool> action2;
			do
			{
				action2 = action;
				Action<bool> value = (Action<bool>)Delegate.Combine(action2, handler);
				action = Interlocked.CompareExchange<Action<bool>>(ref this.stateChanged, value, action2);
			}
			while (action != action2);
		}

		/// <summary>
		/// Works like SubscribeStateChanged but uses Delegate.Remove. Removing a handler that was
		/// never added returns the same delegate, so the swap succeeds on the first pass.
		/// </summary>
		public void UnsubscribeStateChanged(Action<bool> handler)
		{
			Action<bool> action = this.stateChanged;
			Action<bool> action2;
			do
			{
				action2 = action;
				Action<bool> value = (Action<bool>)Delegate.Remove(action2, handler);
				action = Interlocked.CompareExchange<Action<bool>>(ref this.stateChanged, value, action2);
			}
			while (action != action2);
		}
		/// <summary>
		/// Compared exactly against "Vertical" and "Plan"; null or any other string draws the
		/// elevation.
		/// </summary>
		public string ViewMode;

		private double wallThickness;

		/// <summary>
		/// Multiplies the fit-to-element scale in Scale; 1.0 shows all of ViewBounds.
		/// </summary>
		private double zoom;

		/// <summary>
		/// Puts back the fitted view with no pan, then schedules a redraw.
		/// </summary>
		public void ResetView()
		{
			this.zoom = 1.0;
			this.panOffset = default(Vector);
			base.InvalidateVisual();
		}

		/// <summary>
		/// Returns the model-space area that the current mode must show. Example for Vertical: wall
		/// 200, architrave 70, rough height 2100 gives x from -390 to 390 and y from -60 to 2370.
		/// </summary>
		private Rect ViewBounds()
		{
			DoorSizes door = this.sizes;
			double architraveWidth = door.ArchitraveWidth;
			bool isVertical = this.ViewMode == "Vertical";
			Rect result;
			if (isVertical)
			{
				result = new Rect(new Point(-this.wallThickness / 2.0 - architraveWidth - 220.0, -60.0), new Point(this.wallThickness / 2.0 + architraveWidth + 220.0, door.RoughHeight + architraveWidth + 200.0));
			}
			else
			{
				bool isPlan = this.IsPlanView();
				if (isPlan)
				{
					// Plan: x is symmetric at PlanHalfWidth. y starts behind the wall by at least
					// 120, or by the pivot overhang plus 60 if that is larger, and ends past the
					// wall extent plus the swing depth plus 60.
					result = new Rect(new Point(-this.PlanHalfWidth(door), -this.wallThickness / 2.0 - Math.Max(120.0, this.PivotOverhang(door) + 60.0)), new Point(this.PlanHalfWidth(door), DoorLayout.ComputeWallExtent(door, this.wallThickness) + this.SwingDepth(door) + 60.0));
				}
				else
				{
					double[] track = DoorLayout.SlideTrackBounds(door);
					// Track elements 0 and 1 are its horizontal ends and element 3 is its top, as
					// read here. Example: rough width 900 and architrave 70 give 640, but a track
					// of [-1000, 900, …] gives 1060, which wins.
					double halfWidth = Math.Max(door.RoughWidth / 2.0 + architraveWidth + 120.0, (track != null) ? (Math.Max(Math.Abs(track[0]), Math.Abs(track[1])) + 60.0) : 0.0);
					double top = Math.Max(door.RoughHeight + architraveWidth, (track != null) ? track[3] : 0.0);
					bool isRollingShutter = door.Code == "RLS";
					if (isRollingShutter)
					{
						// The rolling shutter head box is 300 tall and the revolving canopy is
						// 150, matching what DrawElevation draws above Height.
						top = Math.Max(top, door.Height + 300.0);
					}
					bool isRevolving = door.Code == "RV3" || door.Code == "RV4";
					if (isRevolving)
					{
						top = Math.Max(top, door.Height + 150.0);
					}
					result = new Rect(new Point(-halfWidth, -60.0), new Point(halfWidth, top + 120.0));
				}
			}
			return result;
		}

		/// <summary>
		/// Each pocket adds its farther end plus 120. DefaultIfEmpty(0) stops Max from throwing
		/// when there are no pockets, so the rough-opening term is used.
		/// </summary>
		private double PlanHalfWidth(DoorSizes door)
		{
			return Math.Max(door.RoughWidth / 2.0 + door.ArchitraveWidth + 250.0, DoorLayout.PocketBounds(door).Select((double[] bounds) => Math.Max(Math.Abs(bounds[0]), Math.Abs(bounds[1])) + 120.0).DefaultIfEmpty(0.0).Max());
		}

		/// <summary>
		/// Depth to show in front of the wall in plan. A door with zero leaves gets 300. Most codes
		/// are floored at 300.
		/// </summary>
		private double SwingDepth(DoorSizes door)
		{
			bool noLeaves = door.Leaves == 0;
			double result;
			if (noLeaves)
			{
				result = 300.0;
			}
			else
			{
				string code = door.Code;
				if (code != null)
				{
					if (code == "RV3" || code == "RV4")
					{
						return door.Width / 2.0 + 60.0;
					}
					if (code == "PVC")
					{
						return Math.Max(door.Width / 2.0, 300.0);
					}
					if (code == "PVO")
					{
						return Math.Max(door.Width - 100.0, 300.0);
					}
					if (code == "FD2" || code == "FDM")
					{
						// Folding codes use the width of one leaf times sin(1.047 rad, i.e. 60°).
						// Example: width 1600 with 2 leaves gives 800 × 0.866 ≈ 693.
						return Math.Max(door.Width / (double)door.Leaves * Math.Sin(1.0471975511965976), 300.0);
					}
					if (code == "RLS")
					{
						return DoorLayout.ArchitraveOffset(door) + door.LeafThickness + 300.0;
					}
				}
				// Sliding doors get 300, plus the track depth when a track exists. Other doors get
				// the widest leaf sweep span, with at least 300.
				result = (door.Sliding ? (300.0 + ((DoorLayout.SlideTrackBounds(door) != null) ? DoorLayout.TrackDepthOf(door) : 0.0)) : Math.Max(DoorLayout.BuildSweeps(door).Max((DoorLayout.LeafSweep sweep) => sweep.MaxCoord() - sweep.MinCoord()), 300.0));
			}
			return result;
		}

		/// <summary>
		/// Only PVC, RV3 and RV4 reach behind the wall, by half the clear width. ViewBounds uses
		/// this for the rear edge in plan.
		/// </summary>
		private double PivotOverhang(DoorSizes door)
		{
			string code = door.Code;
			bool noOverhang = !(code == "PVC") && !(code == "RV3") && !(code == "RV4");
			double result;
			if (noOverhang)
			{
				result = 0.0;
			}
			else
			{
				result = door.Width / 2.0;
			}
			return result;
		}

		/// <summary>
		/// When FlipHand is set, mirrors each [min, max] pair by negating and swapping, so min
		/// stays at or below max. Example: [200, 1100] becomes [-1100, -200]. Without FlipHand it
		/// returns the same arrays.
		/// </summary>
		private static List<double[]> HandedPocketBounds(DoorSizes door)
		{
			return (from bounds in DoorLayout.PocketBounds(door)
			select door.FlipHand ? new double[] { -bounds[1], -bounds[0] } : bounds).ToList<double[]>();
		}

		/// <summary>
		/// Leaves 20 px on each axis and takes the smaller ratio, so the whole rectangle fits.
		/// Example: a 620×420 element and bounds of 1200×2430 give min(0.5, ≈0.165) ≈ 0.165, then
		/// times zoom.
		/// </summary>
		private double Scale()
		{
			return Math.Min((base.ActualWidth - 20.0) / this.ViewBounds().Width, (base.ActualHeight - 20.0) / this.ViewBounds().Height) * this.zoom;
		}

		/// <summary>
		/// The flag is static so that the static DrawLabel can read it without a parameter. The
		/// finally block clears it even if DrawView throws, so later renders on this thread still
		/// show labels.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			DoorSectionView.suppressLabels = this.DimensionsHidden;
			try
			{
				this.DrawView(dc);
			}
			finally
			{
				DoorSectionView.suppressLabels = false;
			}
		}

		/// <summary>
		/// Places the handle HandleFromEdge back from the closing edge (end), toward start.
		/// Example: start -450, end 450, offset 100 gives handleX 350. "None" draws nothing.
		/// </summary>
		private void DrawElevationHandle(DrawingContext dc, DoorSizes door, double start, double end)
		{
			bool noHandle = door.Handle == "None";
			if (!noHandle)
			{
				int direction = Math.Sign(end - start);
				double handleX = end - (double)direction * door.HandleFromEdge;
				double handleHeight = door.HandleHeight;
				bool isPull = door.Handle == "Pull";
				if (isPull)
				{
					// A pull is a 25-wide bar running 300 above and 300 below the handle height.
					this.DrawBox(dc, DoorSectionView.handleBrush, null, handleX - 12.5, handleHeight - 300.0, handleX + 12.5, handleHeight + 300.0);
				}
				else
				{
					bool isKnob = door.Handle == "Knob";
					if (isKnob)
					{
						// Knob radius is in model units, so it is multiplied by Scale to get
						// pixels.
						dc.DrawEllipse(DoorSectionView.handleBrush, null, this.ToScreen(handleX, handleHeight), 25.0 * this.Scale(), 25.0 * this.Scale());
					}
					else
					{
						// Any other handle value gets a 50×80 rose, plus a 20-tall lever that
						// starts 10 past the handle centre and runs 120 back toward start.
						this.DrawBox(dc, DoorSectionView.handleBrush, null, handleX - 25.0, handleHeight - 40.0, handleX + 25.0, handleHeight + 40.0);
						double leverStart = handleX + (double)(10 * direction);
						double leverEnd = handleX - (double)(120 * direction);
						this.DrawBox(dc, DoorSectionView.handleBrush, null, Math.Min(leverStart, leverEnd), handleHeight - 10.0, Math.Max(leverStart, leverEnd), handleHeight + 10.0);
					}
				}
			}
		}

		/// <summary>
		/// Uses the same mode mapping as ViewBounds, with "Elevation" as the fallback.
		/// </summary>
		private string ViewTitle()
		{
			bool isPlan = this.IsPlanView();
			string result;
			if (!isPlan)
			{
				bool isVertical = this.ViewMode == "Vertical";
				if (isVertical)
				{
					result = "Vertical section";
				}
				else
				{
					result = "Elevation";
				}
			}
			else
			{
				result = "Plan section";
			}
			return result;
		}

		/// <summary>
		/// ArchitraveInside wraps the architrave around the clear opening (Width/Height) instead of
		/// the rough opening.
		/// </summary>
		private double ArchitraveHalfWidth(DoorSizes door)
		{
			return door.ArchitraveInside ? (door.Width / 2.0) : (door.RoughWidth / 2.0);
		}

		private double ArchitraveTop(DoorSizes door)
		{
			return door.ArchitraveInside ? door.Height : door.RoughHeight;
		}

		/// <summary>
		/// Rect built from two points accepts any corner order, so callers may pass the x and y
		/// ends either way round. Every box also adds its four model corners to snapPoints.
		/// </summary>
		private void DrawBox(DrawingContext dc, Brush fill, Pen outline, double x1, double y1, double x2, double y2)
		{
			dc.DrawRectangle(fill, outline, new Rect(this.ToScreen(x1, y1), this.ToScreen(x2, y2)));
			this.snapPoints.Add(this.SnapPoint(x1, y1));
			this.snapPoints.Add(this.SnapPoint(x2, y1));
			this.snapPoints.Add(this.SnapPoint(x1, y2));
			this.snapPoints.Add(this.SnapPoint(x2, y2));
		}

		/// <summary>
		/// Elevation draws a floor guide at y = 0. Jambs fill between the clear and rough widths,
		/// and the head fills between Height and RoughHeight.
		/// </summary>
		private void DrawElevation(DrawingContext dc)
		{
			DoorSizes door = this.sizes;
			double halfRough = door.RoughWidth / 2.0;
			double architraveWidth = door.ArchitraveWidth;
			dc.DrawLine(DoorSectionView.guidePen, this.ToScreen(-halfRough - architraveWidth - 100.0, 0.0), this.ToScreen(halfRough + architraveWidth + 100.0, 0.0));
			bool hasFrame = door.HasFrame;
			if (hasFrame)
			{
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -halfRough, 0.0, -door.Width / 2.0, door.RoughHeight);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, door.Width / 2.0, 0.0, halfRough, door.RoughHeight);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -door.Width / 2.0, door.Height, door.Width / 2.0, door.RoughHeight);
			}
			bool hasArchitrave = door.ArchitraveFront || door.ArchitraveBack;
			if (hasArchitrave)
			{
				double architraveHalf = this.ArchitraveHalfWidth(door);
				double architraveTop = this.ArchitraveTop(door);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -architraveHalf - architraveWidth, 0.0, -architraveHalf, architraveTop + architraveWidth);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, architraveHalf, 0.0, architraveHalf + architraveWidth, architraveTop + architraveWidth);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -architraveHalf, architraveTop, architraveHalf, architraveTop + architraveWidth);
			}
			double[] track = DoorLayout.SlideTrackBounds(door);
			bool hasTrack = track != null;
			if (hasTrack)
			{
				// The track is drawn mirrored when the door is flipped.
				double hand = (double)(door.FlipHand ? -1 : 1);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, hand * track[0], track[2], hand * track[1], track[3]);
			}
			bool isRollingShutter = door.Code == "RLS";
			if (isRollingShutter)
			{
				// Rolling shutter posts are 80 wide, centred 50 outside the clear width. Their
				// head box spans both posts and stands 300 tall.
				double postX = door.Width / 2.0 + 50.0;
				double postWidth = 80.0;
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -postX - postWidth / 2.0, 0.0, -postX + postWidth / 2.0, door.Height);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, postX - postWidth / 2.0, 0.0, postX + postWidth / 2.0, door.Height);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -postX - postWidth / 2.0, door.Height, postX + postWidth / 2.0, door.Height + 300.0);
			}
			bool isRevolving = door.Code == "RV3" || door.Code == "RV4";
			if (isRevolving)
			{
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -door.Width / 2.0 - 20.0, door.Height, door.Width / 2.0 + 20.0, door.Height + 150.0);
			}
			foreach (DoorLayout.LeafSweep sweep in DoorLayout.BuildMirroredSweeps(door))
			{
				double start = sweep.StartCoord;
				double end = sweep.EndCoord;
				double min = sweep.MinCoord();
				double max = sweep.MaxCoord();
				// Leaves span y from 10 to Height, so this is their vertical middle.
				double midHeight = (door.Height + 10.0) / 2.0;
				bool isWing = sweep.Source.OpenMode == "Wing";
				if (isWing)
				{
					// A wing leaf is shown by its projected width, MaxCoord × cos(Angle°).
					// Example: 800 at 60° gives 400. At 90° it falls under 1 unit and is not
					// drawn.
					double projected = sweep.MaxCoord() * Math.Cos(sweep.Angle * 3.141592653589793 / 180.0);
					bool visible = Math.Abs(projected) > 1.0;
					if (visible)
					{
						this.DrawBox(dc, DoorSectionView.glassBrush, DoorSectionView.outlinePen, Math.Min(0.0, projected), 10.0, Math.Max(0.0, projected), door.Height);
					}
				}
				else
				{
					this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, min, 10.0, max, door.Height);
					bool isRoll = sweep.Source.OpenMode == "Roll";
					if (isRoll)
					{
						// Draws slat lines every 100 from 110 up to Height, then an upward arrow
						// whose head is 150 above the leaf middle.
						for (double slatHeight = 110.0; slatHeight < door.Height; slatHeight += 100.0)
						{
							dc.DrawLine(DoorSectionView.guidePen, this.ToScreen(min, slatHeight), this.ToScreen(max, slatHeight));
						}
						Pen pen = new Pen(Brushes.SteelBlue, 1.4);
						double centerX = (min + max) / 2.0;
						dc.DrawLine(pen, this.ToScreen(centerX, midHeight - 150.0), this.ToScreen(centerX, midHeight + 150.0));
						dc.DrawLine(pen, this.ToScreen(centerX, midHeight + 150.0), this.ToScreen(centerX - 40.0, midHeight + 90.0));
						dc.DrawLine(pen, this.ToScreen(centerX, midHeight + 150.0), this.ToScreen(centerX + 40.0, midHeight + 90.0));
					}
					else
					{
						// GlassRegion is read as [x1, x2, y1, y2]. Null means the leaf has no
						// infill panel.
						double[] glass = DoorLayout.GlassRegion(door, min, max, sweep.Source.Reversed);
						bool hasGlass = glass != null;
						if (hasGlass)
						{
							this.DrawBox(dc, (door.Infill == "Louver") ? DoorSectionView.louverBrush : DoorSectionView.glassBrush, DoorSectionView.outlinePen, glass[0], glass[2], glass[1], glass[3]);
						}
						foreach (double[] bar in DoorLayout.MullionBars(door, glass, sweep.Source.Reversed))
						{
							this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, bar[0], bar[2], bar[1], bar[3]);
						}
						bool isSliding = sweep.Source.IsSlide();
						if (isSliding)
						{
							// The arrow points from end toward start. Its length is half the leaf
							// width, capped at 300.
							this.DrawSlideArrow(dc, (min + max) / 2.0, midHeight, Math.Sign(start - end), Math.Min(300.0, (max - min) / 2.0));
						}
						else
						{
							bool isPivot = sweep.Source.OpenMode == "Pivot";
							if (isPivot)
							{
								// Dashed lines meet at the pivot Offset. When the pivot is more
								// than 200 from start, the start edge also gets a V, showing a
								// leaf that turns on both sides of the pivot.
								foreach (double edge in ((Math.Abs(sweep.Offset - start) > 200.0) ? new double[]
								{
									end,
									start
								} : new double[]
								{
									end
								}))
								{
									dc.DrawLine(DoorSectionView.swingPen, this.ToScreen(edge, 10.0), this.ToScreen(sweep.Offset, midHeight));
									dc.DrawLine(DoorSectionView.swingPen, this.ToScreen(sweep.Offset, midHeight), this.ToScreen(edge, door.Height));
								}
							}
							else
							{
								// Swing lines meet at the hinge edge (start) at mid height and run
								// out to the closing edge's top and bottom.
								dc.DrawLine(DoorSectionView.swingPen, this.ToScreen(end, 10.0), this.ToScreen(start, midHeight));
								dc.DrawLine(DoorSectionView.swingPen, this.ToScreen(start, midHeight), this.ToScreen(end, door.Height));
							}
						}
						// Only sweeps marked IsTerminal get a handle.
						bool hasHandle = sweep.Source.IsTerminal;
						if (hasHandle)
						{
							this.DrawElevationHandle(dc, door, start, end);
						}
					}
				}
			}
			// Clear width goes below the floor line, rough width goes on the rough head, and clear
			// height goes at the right rough jamb.
			this.DrawDimension(dc, this.ToScreen(-door.Width / 2.0, 0.0), this.ToScreen(door.Width / 2.0, 0.0), -14.0, DoorSectionView.FormatLength(door.Width), DoorSectionView.dimensionBrush);
			this.DrawDimension(dc, this.ToScreen(-halfRough, door.RoughHeight), this.ToScreen(halfRough, door.RoughHeight), 12.0, DoorSectionView.FormatLength(door.RoughWidth), DoorSectionView.dimensionBrush);
			this.DrawDimension(dc, this.ToScreen(halfRough, 0.0), this.ToScreen(halfRough, door.Height), -12.0, DoorSectionView.FormatLength(door.Height), DoorSectionView.dimensionBrush);
		}

		/// <summary>
		/// Uses the same handleX formula as the elevation. HandleSides "Back" draws only the back
		/// handle, "Front" draws only the front, and any other value draws both. Face is the leaf's
		/// front plane and thickness goes behind it.
		/// </summary>
		private void DrawSectionHandle(DrawingContext dc, DoorSizes door, double start, double end, double face, double thickness)
		{
			bool noHandle = door.Handle == "None";
			if (!noHandle)
			{
				double handleX = end - (double)Math.Sign(end - start) * door.HandleFromEdge;
				double projection = (door.Handle == "Pull") ? 65.0 : 60.0;
				bool onFront = door.HandleSides != "Back";
				if (onFront)
				{
					this.DrawBox(dc, DoorSectionView.handleBrush, null, handleX - 12.0, face, handleX + 12.0, face + projection);
				}
				bool onBack = door.HandleSides != "Front";
				if (onBack)
				{
					this.DrawBox(dc, DoorSectionView.handleBrush, null, handleX - 12.0, face - thickness - projection, handleX + 12.0, face - thickness);
				}
			}
		}

		/// <summary>
		/// A shaft of the given length centred on centerX, with the tip on the direction side and
		/// two barbs set 60 back and ±40 up and down. A direction of 0 collapses the arrow to a
		/// point.
		/// </summary>
		private void DrawSlideArrow(DrawingContext dc, double centerX, double y, int direction, double length)
		{
			double tailX = centerX - (double)direction * length / 2.0;
			double tipX = centerX + (double)direction * length / 2.0;
			Pen pen = new Pen(Brushes.SteelBlue, 1.4);
			dc.DrawLine(pen, this.ToScreen(tailX, y), this.ToScreen(tipX, y));
			dc.DrawLine(pen, this.ToScreen(tipX, y), this.ToScreen(tipX - (double)direction * 60.0, y + 40.0));
			dc.DrawLine(pen, this.ToScreen(tipX, y), this.ToScreen(tipX - (double)direction * 60.0, y - 40.0));
		}

		/// <summary>
		/// In this view x runs through the wall, centred on 0, and y is height.
		/// </summary>
		private void DrawVerticalSection(DrawingContext dc)
		{
			DoorSizes door = this.sizes;
			double halfWall = this.wallThickness / 2.0;
			double architraveWidth = door.ArchitraveWidth;
			double architraveThickness = door.ArchitraveThickness;
			double leafThickness = door.LeafThickness;
			double height = door.Height;
			double roughHeight = door.RoughHeight;
			// FrameDepth is used only when it lies strictly between 0 and the wall thickness;
			// otherwise the frame fills the wall. "Back" aligns the frame to -halfWall, "Center"
			// centres it, and anything else aligns it to +halfWall. Example: wall 200, depth 120 →
			// -20 to 100.
			double frameDepth = (door.FrameDepth > 0.0 && door.FrameDepth < this.wallThickness) ? door.FrameDepth : this.wallThickness;
			double frameStart = (door.FrameAlign == "Back") ? (-halfWall) : ((door.FrameAlign == "Center") ? (-frameDepth / 2.0) : (halfWall - frameDepth));
			dc.DrawLine(DoorSectionView.guidePen, this.ToScreen(-halfWall - architraveWidth - 200.0, 0.0), this.ToScreen(halfWall + architraveWidth + 200.0, 0.0));
			// Wall above the opening, from the rough head up by the architrave width plus 150.
			this.DrawBox(dc, DoorSectionView.wallBrush, DoorSectionView.outlinePen, -halfWall, roughHeight, halfWall, roughHeight + architraveWidth + 150.0);
			bool hasFrame = door.HasFrame;
			if (hasFrame)
			{
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, frameStart, height, frameStart + frameDepth, roughHeight);
			}
			double architraveTop = this.ArchitraveTop(door);
			foreach (bool front in new bool[]
			{
				true,
				false
			})
			{
				bool skip = front ? (!door.ArchitraveFront) : (!door.ArchitraveBack);
				if (!skip)
				{
					// The front architrave stands out from +halfWall and the back one from
					// -halfWall.
					double architraveX = front ? halfWall : (-halfWall - architraveThickness);
					this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, architraveX, architraveTop, architraveX + architraveThickness, architraveTop + architraveWidth);
				}
			}
			double leafFace = halfWall - door.LeafOffset;
			bool noLeaves = door.Leaves == 0;
			if (noLeaves)
			{
				// With no leaves only the clear height is dimensioned, and the early return skips
				// the rough-height and wall dimensions.
				this.DrawDimension(dc, this.ToScreen(halfWall + architraveWidth + 60.0, 0.0), this.ToScreen(halfWall + architraveWidth + 60.0, height), -12.0, DoorSectionView.FormatLength(height), DoorSectionView.dimensionBrush);
				return;
			}
			else
			{
				// Sweeps after the first are drawn first, one box per distinct depth, so leaves at
				// the same depth are not drawn twice. The first sweep is drawn last and supplies
				// the glass and stop positions. ResolveLeafPosition gives the front face, and each
				// box extends leafThickness behind it.
				DoorLayout.LeafSweep first = DoorLayout.BuildMirroredSweeps(door)[0];
				foreach (double position in (from sweep in DoorLayout.BuildMirroredSweeps(door).Skip(1)
				select DoorLayout.ResolveLeafPosition(door, sweep.Source, this.wallThickness, leafThickness)).Distinct())
				{
					this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, position - leafThickness, 10.0, position, height);
				}
				leafFace = DoorLayout.ResolveLeafPosition(door, first.Source, this.wallThickness, leafThickness);
				this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, leafFace - leafThickness, 10.0, leafFace, height);
				double[] track = DoorLayout.SlideTrackBounds(door);
				bool hasTrack = track != null;
				if (hasTrack)
				{
					// The track sits on the front wall face and runs out by the track depth.
					this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, halfWall, track[2], halfWall + DoorLayout.TrackDepthOf(door), track[3]);
				}
				bool isRollingShutter = door.Code == "RLS";
				if (isRollingShutter)
				{
					// The shutter box sits on the front face above Height, 300 tall and at least
					// 300 deep.
					this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, halfWall, height, halfWall + Math.Max(DoorLayout.ArchitraveOffset(door) + leafThickness + 20.0, 300.0), height + 300.0);
				}
				// Rolling leaves have no glass region in section.
				double[] leafSpan = (first.Source.OpenMode == "Roll") ? null : DoorLayout.GlassRegion(door, first.MinCoord(), first.MaxCoord(), first.Source.Reversed);
				bool hasGlass = leafSpan != null;
				if (hasGlass)
				{
					// White blanks the leaf over the glazed height. The infill, 20 thick for
					// louvers and 6 otherwise, is centred in the leaf. Example: face 60, leaf 40 →
					// glass 37 to 43.
					this.DrawBox(dc, Brushes.White, DoorSectionView.outlinePen, leafFace - leafThickness, leafSpan[2], leafFace, leafSpan[3]);
					double infillThickness = (door.Infill == "Louver") ? 20.0 : 6.0;
					this.DrawBox(dc, (door.Infill == "Louver") ? DoorSectionView.louverBrush : DoorSectionView.glassBrush, DoorSectionView.outlinePen, leafFace - leafThickness / 2.0 - infillThickness / 2.0, leafSpan[2], leafFace - leafThickness / 2.0 + infillThickness / 2.0, leafSpan[3]);
					// Only bars that span the full glass width, within 0.1, are drawn, and each
					// takes the middle 60% of the leaf thickness.
					foreach (double[] bar in from bounds in DoorLayout.MullionBars(door, leafSpan, first.Source.Reversed)
					where bounds[0] <= leafSpan[0] + 0.1 && bounds[1] >= leafSpan[1] - 0.1
					select bounds)
					{
						this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, leafFace - leafThickness * 0.8, bar[2], leafFace - leafThickness * 0.2, bar[3]);
					}
				}
				bool stop = door.Stop;
				if (stop)
				{
					bool isSwing = DoorSizes.IsSwing(door.Code);
					if (isSwing)
					{
						// StopFlush fills from the leaf's back face to the frame start. When that
						// gap is under 1, for example a leaf at or behind the frame start,
						// StopThickness is used. The stop hangs StopWidth down from the head.
						double stopDepth = door.StopFlush ? (leafFace - leafThickness - frameStart) : door.StopThickness;
						bool tooThin = stopDepth < 1.0;
						if (tooThin)
						{
							stopDepth = door.StopThickness;
						}
						this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, leafFace - leafThickness - stopDepth, height - door.StopWidth, leafFace - leafThickness, height);
					}
				}
			}
			// The height and rough-height dimensions stack 60 and 120 outside the architrave, and
			// the wall thickness is dimensioned above the wall block.
			this.DrawDimension(dc, this.ToScreen(halfWall + architraveWidth + 60.0, 0.0), this.ToScreen(halfWall + architraveWidth + 60.0, height), -12.0, DoorSectionView.FormatLength(height), DoorSectionView.dimensionBrush);
			this.DrawDimension(dc, this.ToScreen(halfWall + architraveWidth + 120.0, 0.0), this.ToScreen(halfWall + architraveWidth + 120.0, roughHeight), -12.0, DoorSectionView.FormatLength(roughHeight), DoorSectionView.dimensionBrush);
			this.DrawDimension(dc, this.ToScreen(-halfWall, roughHeight + architraveWidth + 150.0), this.ToScreen(halfWall, roughHeight + architraveWidth + 150.0), 12.0, DoorSectionView.FormatLength(this.wallThickness), DoorSectionView.dimensionBrush);
		}

		/// <summary>
		/// Recomputes both toggle screen positions on every call, so they follow pan and zoom. The
		/// facing toggle sits at 55% of the swing depth, and the hand toggle sits 120 past the
		/// architrave, 60 off the wall. FlipFacing moves both to the other side of the wall.
		/// </summary>
		private void DrawPlanToggles(DrawingContext dc)
		{
			DoorSizes door = this.sizes;
			double halfWall = this.wallThickness / 2.0;
			double swingDepth = this.SwingDepth(door);
			this.facingToggle = new Point?(this.ToScreen(0.0, door.FlipFacing ? (-halfWall - swingDepth * 0.55) : (halfWall + swingDepth * 0.55)));
			this.handToggle = new Point?(this.ToScreen(door.RoughWidth / 2.0 + door.ArchitraveWidth + 120.0, door.FlipFacing ? (-halfWall - 60.0) : (halfWall + 60.0)));
			foreach (bool facing in new bool[]
			{
				true,
				false
			})
			{
				Point point = facing ? this.facingToggle.Value : this.handToggle.Value;
				// Radius 11 is in pixels, so the toggles keep their size at any zoom.
				dc.DrawEllipse(DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(230, byte.MaxValue, byte.MaxValue, byte.MaxValue))), new Pen(Brushes.SteelBlue, 1.2), point, 11.0, 11.0);
				FormattedText formattedText = new FormattedText(facing ? "⇅" : "⇄", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), 16.0, Brushes.SteelBlue, 1.25);
				dc.DrawText(formattedText, new Point(point.X - formattedText.Width / 2.0, point.Y - formattedText.Height / 2.0));
			}
		}

		/// <summary>
		/// Coordinates are screen pixels. Text is skipped while OnRender has set the flag.
		/// </summary>
		private static void DrawLabel(DrawingContext dc, string text, double x, double y)
		{
			bool suppressed = DoorSectionView.suppressLabels;
			if (!suppressed)
			{
				dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 11.0, Brushes.DimGray, 1.25), new Point(x, y));
			}
		}

		private static string FormatLength(double value)
		{
			return LengthUnits.FormatMillimetres(value, "0");
		}

		/// <summary>
		/// A frozen Freezable cannot be changed, so one instance can be shared by every view and
		/// across threads.
		/// </summary>
		private static T Frozen<T>(T item) where T : Freezable
		{
			item.Freeze();
			return item;
		}
		private static readonly Pen outlinePen = DoorSectionView.Frozen<Pen>(new Pen(new SolidColorBrush(Color.FromRgb(40, 45, 55)), 1.0));

		private static readonly Pen guidePen = DoorSectionView.Frozen<Pen>(new Pen(new SolidColorBrush(Color.FromRgb(110, 115, 125)), 0.6));

		private static readonly Pen swingPen = DoorSectionView.Frozen<Pen>(new Pen(new SolidColorBrush(Color.FromRgb(90, 95, 105)), 0.8)
		{
			DashStyle = new DashStyle(new double[]
			{
				4.0,
				3.0
			}, 0.0)
		});

		/// <summary>
		/// Alpha below 255 makes the fills see-through, so overlapping parts stay visible.
		/// </summary>
		private static readonly Brush frameBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(150, 160, 120, 80)));

		private static readonly Brush leafBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(120, 235, 215, 175)));

		private static readonly Brush glassBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(130, 120, 190, 235)));

		private static readonly Brush louverBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(150, 150, 160, 120)));

		private static readonly Brush wallBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(90, 160, 165, 175)));

		private static readonly Brush shadeBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(150, 60, 70, 85)));

		private static readonly Brush dimensionBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(225, 100, 15)));

		private static readonly Brush handleBrush = DoorSectionView.Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(70, 75, 85)));

		/// <summary>
		/// Changed only through the compare-exchange loops in Subscribe and Unsubscribe.
		/// </summary>
		private Action<bool> stateChanged;

		private Point? facingToggle = null;

		private Point? handToggle = null;

		private bool toggleActive = false;

		/// <summary>
		/// Each thread gets its own copy, so a render on one thread cannot mute labels on another.
		/// </summary>
		[ThreadStatic]
		private static bool suppressLabels;

		private DoorSizes sizes;

		/// <summary>
		/// In pixels, because it grows from mouse position differences.
		/// </summary>
		private Vector panOffset;

		private Point panStart;

		private bool isPanning;

		private Point? hoverPoint = null;

		/// <summary>
		/// Zooms about the cursor by moving the pan opposite the cursor's offset from the panned
		/// centre. Example: cursor 100 px right, no pan, wheel up gives pan -= 100 × 0.2 = -20. A
		/// Delta of 0 zooms out.
		/// </summary>
		private void OnMouseWheelZoom(object sender, MouseWheelEventArgs e)
		{
			Point position = e.GetPosition(this);
			double factor = (e.Delta > 0) ? 1.2 : 0.8333333333333334;
			Vector vector = position - new Point(base.ActualWidth / 2.0, base.ActualHeight / 2.0) - this.panOffset;
			this.panOffset -= vector * (factor - 1.0);
			this.zoom *= factor;
			base.InvalidateVisual();
			e.Handled = true;
		}

		private void OnMouseUpEndPan(object sender, MouseButtonEventArgs e)
		{
			this.isPanning = false;
			base.ReleaseMouseCapture();
		}

		/// <summary>
		/// While panning, adds the movement since the last event, then makes this position the new
		/// reference. The hover point is updated in model units on every move, and is null while no
		/// sizes are set.
		/// </summary>
		private void OnMouseMovePan(object sender, MouseEventArgs e)
		{
			Point position = e.GetPosition(this);
			bool panning = this.isPanning;
			if (panning)
			{
				this.panOffset += position - this.panStart;
				this.panStart = position;
			}
			this.hoverPoint = ((this.sizes != null) ? new Point?(this.ToModel(position)) : null);
			base.InvalidateVisual();
		}

		/// <summary>
		/// Clears the hover point so nothing stays marked after the pointer leaves.
		/// </summary>
		private void OnMouseLeaveClear(object sender, MouseEventArgs e)
		{
			this.hoverPoint = null;
			base.InvalidateVisual();
		}
	}
}
