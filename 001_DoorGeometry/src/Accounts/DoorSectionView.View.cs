using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TormeTia.Revit.Services;

namespace Accounts
{
	/// <summary>
	/// The door's drawing: model millimetres (x across, y up; in plan y towards the opening side)
	/// fitted to the control, zoomed and panned; the drawn boxes' corners are snap points, and in
	/// plan the facing and hand toggles flip the door.
	/// </summary>
	internal sealed partial class DoorSectionView
	{
		private readonly List<Point> snapPoints = new List<Point>();

		public DoorSectionView()
		{
			this.zoom = 1.0;
			base.ClipToBounds = true;
			base.MouseWheel += this.OnMouseWheelZoom;
			base.MouseDown += this.OnMouseDownToggleOrPan;
			base.MouseUp += this.OnMouseUpEndPan;
			base.MouseMove += this.OnMouseMovePan;
			base.MouseLeave += this.OnMouseLeaveClear;
		}

		/// <summary>Shows a door in a wall of the thickness; the flag lets its toggles answer clicks.</summary>
		public void SetDoor(DoorSizes door, double wallThickness, bool togglesActive)
		{
			this.sizes = door;
			this.wallThickness = wallThickness;
			this.toggleActive = togglesActive;
			base.InvalidateVisual();
		}

		/// <summary>Lets the door go; the view shows nothing until the next door.</summary>
		public void Clear()
		{
			this.sizes = null;
			this.hoverPoint = null;
			base.InvalidateVisual();
		}

		public void ZoomIn()
		{
			this.zoom *= 1.2;
			base.InvalidateVisual();
		}

		public void ZoomOut()
		{
			this.zoom /= 1.2;
			base.InvalidateVisual();
		}

		private void DrawView(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.White, null, new Rect(base.RenderSize));
			this.snapPoints.Clear();
			this.facingToggle = null;
			this.handToggle = null;
			if (this.sizes == null || base.ActualWidth < 30.0 || base.ActualHeight < 30.0)
			{
				return;
			}
			if (this.ViewMode == "Vertical")
			{
				this.DrawVerticalSection(dc);
			}
			else if (this.IsPlanView())
			{
				this.DrawPlan(dc);
				this.DrawPlanToggles(dc);
			}
			else
			{
				this.DrawElevation(dc);
			}
			DoorSectionView.DrawLabel(dc, this.ViewTitle(), 6.0, 4.0);
			// The pointer snaps to the nearest drawn corner within 10 pixels and shows where it is.
			if (this.hoverPoint.HasValue)
			{
				Point hover = this.hoverPoint.Value;
				Point[] near = this.snapPoints.Where((Point p) => (this.ToScreen(p.X, p.Y) - this.ToScreen(hover.X, hover.Y)).Length <= 10.0).ToArray();
				if (near.Length != 0)
				{
					Point snap = near.OrderBy((Point p) => (p - hover).Length).First();
					dc.DrawEllipse(null, new Pen(DoorSectionView.dimensionBrush, 1.2), this.ToScreen(snap.X, snap.Y), 4.0, 4.0);
					DoorSectionView.DrawLabel(dc, DoorSectionView.FormatLength(snap.X) + ", " + DoorSectionView.FormatLength(snap.Y), 6.0, base.ActualHeight - 20.0);
				}
			}
		}

		// Plan: the wall beside the opening, the frame's jambs and each leaf closed across it.
		private void DrawPlan(DrawingContext dc)
		{
			DoorSizes door = this.sizes;
			double halfWall = this.wallThickness / 2.0;
			double halfRough = door.RoughWidth / 2.0;
			double reach = this.PlanHalfWidth(door);
			this.DrawBox(dc, DoorSectionView.wallBrush, DoorSectionView.outlinePen, -reach, -halfWall, -halfRough, halfWall);
			this.DrawBox(dc, DoorSectionView.wallBrush, DoorSectionView.outlinePen, halfRough, -halfWall, reach, halfWall);
			if (door.HasFrame)
			{
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, -halfRough, -halfWall, -door.Width / 2.0, halfWall);
				this.DrawBox(dc, DoorSectionView.frameBrush, DoorSectionView.outlinePen, door.Width / 2.0, -halfWall, halfRough, halfWall);
			}
			double face = door.FlipFacing ? -halfWall : halfWall - door.LeafThickness;
			this.DrawBox(dc, DoorSectionView.leafBrush, DoorSectionView.outlinePen, -door.Width / 2.0, face, door.Width / 2.0, face + door.LeafThickness);
			this.DrawDimension(dc, this.ToScreen(-door.Width / 2.0, -halfWall), this.ToScreen(door.Width / 2.0, -halfWall), 18.0, DoorSectionView.FormatLength(door.Width), DoorSectionView.dimensionBrush);
		}

		// Clicks on a toggle flip the door (true: facing, false: hand); other presses start a pan.
		private void OnMouseDownToggleOrPan(object sender, MouseButtonEventArgs e)
		{
			Point position = e.GetPosition(this);
			if (this.toggleActive && e.ChangedButton == MouseButton.Left)
			{
				foreach (bool facing in new bool[] { true, false })
				{
					Point? toggle = facing ? this.facingToggle : this.handToggle;
					if (toggle.HasValue && (position - toggle.Value).Length <= 12.0)
					{
						this.stateChanged?.Invoke(facing);
						e.Handled = true;
						return;
					}
				}
			}
			this.isPanning = true;
			this.panStart = position;
			base.CaptureMouse();
		}

		private Point ToScreen(double x, double y)
		{
			Rect bounds = this.ViewBounds();
			double scale = this.Scale();
			return new Point(base.ActualWidth / 2.0 + this.panOffset.X + (x - (bounds.Left + bounds.Width / 2.0)) * scale,
				base.ActualHeight / 2.0 + this.panOffset.Y - (y - (bounds.Top + bounds.Height / 2.0)) * scale);
		}

		private Point ToModel(Point screen)
		{
			Rect bounds = this.ViewBounds();
			double scale = this.Scale();
			return new Point((screen.X - base.ActualWidth / 2.0 - this.panOffset.X) / scale + bounds.Left + bounds.Width / 2.0,
				(base.ActualHeight / 2.0 + this.panOffset.Y - screen.Y) / scale + bounds.Top + bounds.Height / 2.0);
		}

		private Point SnapPoint(double x, double y)
		{
			return new Point(x, y);
		}
	}
}
