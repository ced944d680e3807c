using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using TormeTia.Revit.Views;
using WindowGeometry;

namespace Accounts
{
    /// <summary>
    /// The tool for moving the ends of a pipe graphically: draws the arrows that move the pipe's ends
    /// into 3D views through DirectContext3D, and finds the arrow under the cursor.
    /// </summary>
    internal sealed class MoveArrowServer : Autodesk.Revit.DB.DirectContext3D.IDirectContext3DServer, IExternalServer
    {
        #region Fields and creating

        /// <summary>
        /// One server per session.
        /// </summary>
        private static MoveArrowServer instance;

        private const double ArrowGap = 3.0;
        private const double ArrowLength = 32.0;
        private const double ShaftWidth = 4.5;
        private const double HeadWidth = 13.0;
        private const double HeadLength = 11.0;
        private const double OutlineWidth = 1.5;
        private const double PickTolerance = 22.0;
        private const double OutlineShift = 2.0;
        private const double MinHorizontal = 0.2;
        private const double CurveRadius = 18.0;
        private const double CurveSweep = 270.0;
        private const double CurveSpacing = 6.0;

        /// <summary>The key of the document the tool works in.</summary>
        private string documentKey;
        /// <summary>The document the tool works in.</summary>
        private UIDocument uiDocument;
        /// <summary>The first end of the pipe; null when there is nothing to draw.</summary>
        private XYZ startPoint;
        /// <summary>The second end of the pipe.</summary>
        private XYZ endPoint;
        /// <summary>The radius of the pipe.</summary>
        private double pipeRadius;
        /// <summary>Whether the arrows above the middle of the pipe are shown too.</summary>
        private bool withMiddle;
        /// <summary>Raised on every change, so cached meshes know they are stale.</summary>
        private int revision;

        /// <summary>
        /// Guards the state shared between the tool and the drawing.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// The cached arrow meshes, one per view.
        /// </summary>
        private readonly Dictionary<ElementId, ArrowRenderState> renderStates = new Dictionary<ElementId, ArrowRenderState>();

        public static readonly ColorWithTransparency ArrowColor = new ColorWithTransparency(0u, 200u, 70u, 0u);
        public static readonly ColorWithTransparency ShaftColor = new ColorWithTransparency(20u, 120u, 255u, 0u);
        public static readonly ColorWithTransparency PlaneColor = new ColorWithTransparency(255u, 40u, 40u, 0u);
        public static readonly ColorWithTransparency AxisColor = new ColorWithTransparency(190u, 60u, 255u, 0u);
        private static readonly ColorWithTransparency MiddleMarkerColor = new ColorWithTransparency(255u, 255u, 255u, 0u);
        private static readonly AdjustDirection[] Directions = new AdjustDirection[] { AdjustDirection.Forward, AdjustDirection.Backward, AdjustDirection.Up, AdjustDirection.Down, AdjustDirection.Left, AdjustDirection.Right };
        private static readonly ColorWithTransparency OutlineColor = new ColorWithTransparency(15u, 15u, 15u, 0u);
        private static readonly ColorWithTransparency EndMarkerColor = new ColorWithTransparency(255u, 210u, 0u, 0u);
        #endregion

        #region Creating

        /// <summary>
        /// Registers the server with the DirectContext3D service (once per session) and points it to the
        /// document where the tool has started.
        /// </summary>
        public static MoveArrowServer Attach(UIDocument uiDocument)
        {
            // The server is built and registered only once per session. If the service is missing,
            // null is returned and the instance stays null, so the next call tries again.
            if (instance == null)
            {
                MoveArrowServer server = new MoveArrowServer();
                MultiServerService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;
                if (service == null)
                {
                    return null;
                }
                // Adding the server does not make it draw; its id must also be put in the active
                // list.
                service.AddServer(server);
                // The active list is read, extended and written back, so the servers already
                // active stay active.
                IList<Guid> active = service.GetActiveServerIds();
                active.Add(ServerId);
                service.SetActiveServers(active);
                instance = server;
            }
            // The lock keeps a redraw from reading a half-changed document or revision.
            lock (instance.syncRoot)
            {
                // Remember the document and its view; the new revision makes every cached mesh stale.
                instance.documentKey = DocumentKeys(uiDocument.Document);
                instance.uiDocument = uiDocument;
                instance.revision++;
            }
            return instance;
        }

        /// <summary>
        /// Sets the ends and the radius of the pipe whose arrows are drawn, with the arrows above its
        /// middle too when asked.
        /// </summary>
        public void SetEndpoints(XYZ start, XYZ end, double radius, bool middle = false)
        {
            lock (syncRoot)
            {
                startPoint = start;
                endPoint = end;
                this.pipeRadius = radius;
                withMiddle = middle;
                // Every change bumps the revision, so each view's cached mesh fails IsCurrent and
                // is rebuilt on its next redraw.
                revision++;
            }
        }

        /// <summary>
        /// Nothing to draw: the arrows disappear from the next redraw and the cached meshes are released.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
            {
                // A null startPoint is the sign for "nothing to draw" that CanExecute,
                // GetBoundingBox and GetArrows check.
                startPoint = endPoint = null;
                withMiddle = false;
                uiDocument = null;
                revision++;
                // The meshes are released under the same lock that RenderScene holds while
                // drawing, so a mesh is never disposed in the middle of a draw.
                foreach (ArrowRenderState cache in renderStates.Values)
                {
                    cache.Dispose();
                }
                renderStates.Clear();
            }
        }
        #endregion

        #region Queries of the tool

        /// <summary>
        /// Redraws the active view so that the arrows follow at once.
        /// </summary>
        /// <param name="uiDocument">The document where the tool is editing.</param>
        public static void RefreshView(UIDocument uiDocument)
        {
            try
            {
                uiDocument.RefreshActiveView();
            }
            catch (Exception exception)
            {
                Log.Warn("Move MEP: could not refresh the view: " + exception.Message);
            }
        }

        /// <summary>
        /// The nearest arrow at the cursor, and a text that says what is under the cursor for the move log;
        /// null when no arrow is within the pick tolerance.
        /// </summary>
        public AdjustmentState PickArrow(View3D view, XYZ point, out string description)
        {
            ViewOrientation3D orientation = view.GetOrientation();
            XYZ right = orientation.ForwardDirection.Normalize();
            // A perspective view casts the pick ray from the eye through the point. An
            // orthographic view casts it along the view's forward direction.
            XYZ direction = view.IsPerspective ? (point - orientation.EyePosition).Normalize() : right;
            // The ray is flipped to point the same way as forward, so depths measured along it
            // grow away from the viewer.
            if (direction.DotProduct(right) < 0)
            {
                direction = -direction;
            }
            List<AdjustmentState> targets;
            // Only building the arrows reads shared state, so only that step is locked. The
            // distance tests run without the lock.
            lock (syncRoot)
            {
                targets = this.GetArrows(view);
            }
            AdjustmentState result = null;
            double best = double.MaxValue;
            double bestMiss = double.MaxValue;
            double nearest = double.MaxValue;
            foreach (AdjustmentState target in targets)
            {
                double miss;
                double pixels = target.Points != null
                    ? DistanceToCurve(point, direction, target, out miss)
                    : DistanceToSegment(point, direction, target.StartPoint, target.EndPoint, out miss) / target.Distance;
                nearest = Math.Min(nearest, pixels);
                if (pixels <= PickTolerance)
                {
                    // Hits less than 1 px apart count as a tie, won by the smaller depth along the
                    // ray. For example, at 5.0 px and 5.6 px the nearer one wins; at 5.0 px and
                    // 7.0 px the 5.0 px hit wins whatever its depth.
                    if (result == null || pixels < bestMiss - 1.0 || (Math.Abs(pixels - bestMiss) <= 1.0 && miss < best))
                    {
                        result = target;
                        best = miss;
                        bestMiss = pixels;
                    }
                }
            }
            description = result != null
                ? string.Format("arrow {0} {1}", result.Index == 2 ? "middle" : "end " + (result.Index + 1), result.Direction)
                : string.Format("no arrow (nearest {0:0} px away)", nearest);
            return result;
        }
        #endregion

        #region Locking and geometry

        /// <summary>
        /// The key that tells documents apart: the path and the title.
        /// </summary>
        private static String DocumentKeys(Document document)
        {
            // Path and title together tell apart documents that share one of the two, for example
            // unsaved documents with an empty path.
            return document.PathName + "|" + document.Title;
        }

        /// <summary>
        /// The frame of a pipe between two points: the direction along it, an up direction that is the
        /// project's up axis with the along part removed, and the side direction. A nearly vertical pipe
        /// gets the project's Y and X axes instead.
        /// </summary>
        public static void BuildFrame(XYZ start, XYZ end, out XYZ along, out XYZ up, out XYZ side)
        {
            along = (end - start).Normalize();
            // The part of Z along the pipe is removed, so up is at right angles to the pipe. A
            // level pipe keeps up = Z.
            up = XYZ.BasisZ - along * along.DotProduct(XYZ.BasisZ);
            // up's length is the sine of the angle between the pipe and Z. Below 0.2 the pipe is
            // within about 11.5° of vertical, and normalizing would be unstable.
            if (up.GetLength() < MinHorizontal)
            {
                up = XYZ.BasisY;
                side = XYZ.BasisX;
                return;
            }
            up = up.Normalize();
            side = along.CrossProduct(up).Normalize();
        }

        /// <summary>
        /// The direction in which an arrow at the given end moves it.
        /// </summary>
        public static XYZ ArrowDirection(XYZ start, XYZ end, int index, AdjustDirection direction)
        {
            XYZ along, up, back;
            BuildFrame(start, end, out along, out up, out back);
            // At the first end, "extend" points away from the second end. At the other ends it
            // points along start→end.
            XYZ order = index == 0 ? -along : along;
            switch (direction)
            {
                case AdjustDirection.Forward:
                    return order;
                case AdjustDirection.Backward:
                    return -order;
                case AdjustDirection.Up:
                    return up;
                case AdjustDirection.Down:
                    return -up;
                case AdjustDirection.Right:
                    return back;
                // Left and every other value fall here.
                default:
                    return -back;
            }
        }

        /// <summary>
        /// The arrows of the view; empty unless there are ends to draw and the view is a 3D view.
        /// </summary>
        private List<AdjustmentState> GetArrows(View View)
        {
            List<AdjustmentState> result = new List<AdjustmentState>();
            View3D view = View as View3D;
            if (startPoint == null || view == null)
            {
                return result;
            }
            ViewOrientation3D orientation = view.GetOrientation();
            XYZ eye = orientation.EyePosition;
            XYZ right = orientation.ForwardDirection.Normalize();
            // The view's forward direction is passed as forward, and forward × up as the direction
            // across the screen.
            ViewScaleContext frame = new ViewScaleContext(uiDocument, view, eye, right, right.CrossProduct(orientation.UpDirection).Normalize());
            // The third group, above the middle, is built only when withMiddle is set.
            for (int end = 0; end < (withMiddle ? 3 : 2); end++)
            {
                XYZ anchor;
                switch (end)
                {
                    case 0:
                        anchor = startPoint;
                        break;
                    case 1:
                        anchor = endPoint;
                        break;
                    default:
                        anchor = (startPoint + endPoint) / 2.0;
                        break;
                }
                double scale = frame.ScaleAt(anchor);
                // Each group is pulled toward the eye by 1.2 pipe radii plus 30 px, so the arrows
                // are not hidden inside the pipe.
                XYZ outward = -right * (this.pipeRadius * 1.2 + 30.0 * scale);
                foreach (AdjustDirection direction in Directions)
                {
                    // The middle group uses the second end's frame, so its "extend" points
                    // start→end.
                    XYZ axis = ArrowDirection(startPoint, endPoint, end == 2 ? 1 : end, direction);
                    bool t = direction == AdjustDirection.Forward || direction == AdjustDirection.Backward;
                    // Side arrows start at the pipe surface (radius) plus 3 px. Extend and retract
                    // start 3 px from the end point itself. Each arrow is 32 px long at its own
                    // depth.
                    XYZ origin = anchor + axis * ((t ? 0.0 : this.pipeRadius) + ArrowGap * scale) + outward;
                    result.Add(new AdjustmentState { Index = end, Direction = direction, StartPoint = origin, EndPoint = origin + axis * (ArrowLength * scale), Distance = scale });
                }
            }
            if (withMiddle)
            {
                // Two curved arrows above a quarter of the pipe, one on each side.
                XYZ along = (endPoint - startPoint).Normalize();
                // The curved arrows sit over the point a quarter of the way from start to end,
                // with their own pixel scale.
                XYZ arc = startPoint + (endPoint - startPoint) * 0.25;
                double arcScale = frame.ScaleAt(arc);
                XYZ up = orientation.UpDirection.Normalize();
                XYZ side = right.CrossProduct(up).Normalize();
                double radius = CurveRadius * arcScale;
                XYZ bulge = arc + up * (this.pipeRadius + 28.0 * arcScale) - right * (this.pipeRadius * 1.2 + 30.0 * arcScale);
                // Which circle turns clockwise depends on whether the pipe runs with or against
                // the view's forward direction.
                bool atStart = along.DotProduct(right) >= 0;
                bool[] ends = { false, true };
                foreach (bool t in ends)
                {
                    // The two centres stand radius + 6 px to either side, so the circles are 12 px
                    // apart at their nearest points.
                    XYZ center = bulge + side * ((t ? 1 : -1) * (radius + CurveSpacing * arcScale));
                    List<XYZ> polyline = new List<XYZ>();
                    for (int point = 0; point <= 24; point++)
                    {
                        // 25 points sweep 270° from 135°, in steps of 11.25°. The second circle is
                        // mirrored, so the two turn opposite ways.
                        double angle = (135.0 - CurveSweep * point / 24.0) * Math.PI / 180.0;
                        if (!t)
                        {
                            angle = Math.PI - angle;
                        }
                        polyline.Add(center + (side * Math.Cos(angle) + up * Math.Sin(angle)) * radius);
                    }
                    // StartPoint holds the circle's centre, which DistanceToCurve uses for its
                    // quick hit test.
                    result.Add(new AdjustmentState { Index = 2, Direction = atStart == t ? AdjustDirection.Clockwise : AdjustDirection.CounterClockwise, StartPoint = center, EndPoint = polyline[polyline.Count - 1], Points = polyline, Offset = radius, Distance = arcScale });
                }
            }
            return result;
        }

        /// <summary>
        /// Distance on screen, in pixels, from the cursor to a curved arrow; zero when the cursor is within
        /// the curve's radius of its centre.
        /// </summary>
        private static double DistanceToCurve(XYZ point, XYZ direction, AdjustmentState target, out double depth)
        {
            // A segment with both ends at the centre gives the ray's gap to the centre and the
            // centre's depth.
            double miss = DistanceToSegment(point, direction, target.StartPoint, target.StartPoint, out depth);
            // A cursor anywhere inside the circle counts as a 0 px hit on the curve.
            if (miss / target.Distance <= CurveRadius)
            {
                return 0.0;
            }
            double nearest = double.MaxValue;
            for (int segment = 0; segment + 1 < target.Points.Count; segment++)
            {
                double u;
                // The depth of each span is not used; the depth of the centre stands for the whole
                // curve.
                nearest = Math.Min(nearest, DistanceToSegment(point, direction, target.Points[segment], target.Points[segment + 1], out u) / target.Distance);
            }
            return nearest;
        }

        /// <summary>
        /// Gap between a ray and a segment, measured across the ray, and the depth along the ray of the
        /// nearest point of the segment.
        /// </summary>
        private static double DistanceToSegment(XYZ point, XYZ direction, XYZ start, XYZ end, out double depth)
        {
            // The gap is the part of an offset at right angles to the ray, which is what shows on
            // screen.
            Func<XYZ, XYZ> gap = position =>
            {
                XYZ offset = position - point;
                return offset - direction * offset.DotProduct(direction);
            };
            XYZ at = gap(start);
            XYZ along = gap(end) - at;
            // The closest point is clamped to the segment. A segment seen end-on has no length
            // across the ray and uses its start.
            double t = along.GetLength() > 1e-12 ? Math.Max(0.0, Math.Min(1.0, -at.DotProduct(along) / along.DotProduct(along))) : 0.0;
            // depth is measured along the ray from the cursor point to the closest point of the
            // segment.
            depth = (start + (end - start) * t - point).DotProduct(direction);
            return (at + along * t).GetLength();
        }
        #endregion

        #region Shape and registration of the server

        /// <summary>
        /// The identifier by which the service tells servers apart.
        /// </summary>
        private static readonly Guid ServerId = new Guid("5E0C9A27-81B4-4F3D-A6C2-7D19E4B3F865");

        public Guid GetServerId() { return ServerId; }
        public ExternalServiceId GetServiceId() { return ExternalServices.BuiltInExternalServices.DirectContext3DService; }
        public String GetName() { return "TormeTia: Move MEP"; }
        public String GetDescription() { return "Shows the arrows that move the ends of the pipe being edited."; }
        public String GetVendorId() { return "TORMETIA"; }
        public String GetApplicationId() { return ""; }
        public String GetSourceId() { return ""; }
        public bool UsesHandles() { return false; }

        /// <summary>
        /// Only in 3D views of the tool's document, and only while there are ends to draw.
        /// </summary>
        public bool CanExecute(View View)
        {
            lock (syncRoot)
            {
                // Views of other documents, and any view after Reset, are skipped without calling
                // RenderScene.
                return View is View3D && View.Document != null && DocumentKeys(View.Document) == documentKey && startPoint != null;
            }
        }

        /// <summary>
        /// Box around the pipe, widened by three metres and the radius, so that the arrows beside it are
        /// not left out.
        /// </summary>
        public Outline GetBoundingBox(View View)
        {
            lock (syncRoot)
            {
                if (startPoint == null)
                {
                    return null;
                }
                // The margin is three metres in internal units plus the radius, which covers
                // arrows pushed out by tens of pixels at ordinary zooms.
                double margin = UnitConversion.ToInternalMeters(3.0) + this.pipeRadius;
                return new Outline(
                    new XYZ(Math.Min(startPoint.X, endPoint.X) - margin, Math.Min(startPoint.Y, endPoint.Y) - margin, Math.Min(startPoint.Z, endPoint.Z) - margin),
                    new XYZ(Math.Max(startPoint.X, endPoint.X) + margin, Math.Max(startPoint.Y, endPoint.Y) + margin, Math.Max(startPoint.Z, endPoint.Z) + margin));
            }
        }

        /// <summary>
        /// The arrows are drawn in the opaque pass only.
        /// </summary>
        public bool UseInTransparentPass(View View)
        {
            return false;
        }
        #endregion

        #region RenderScene

        /// <summary>
        /// Draws the arrows into a 3D view, rebuilding the cached mesh of the view only when the ends,
        /// the camera or the pixel scale have changed.
        /// </summary>
        public void RenderScene(View View, DisplayStyle Style)
        {
            try
            {
                View3D view = View as View3D;
                // The arrows are opaque, so a transparent pass draws nothing.
                if (view == null || DrawContext.IsTransparentPass())
                {
                    return;
                }
                ViewOrientation3D orientation = view.GetOrientation();
                XYZ eye = orientation.EyePosition;
                XYZ right = orientation.ForwardDirection.Normalize();
                XYZ up = orientation.UpDirection.Normalize();
                lock (syncRoot)
                {
                    ViewScaleContext frame = new ViewScaleContext(uiDocument, view, eye, right, right.CrossProduct(up).Normalize());
                    ArrowRenderState cache;
                    if (!renderStates.TryGetValue(view.Id, out cache))
                    {
                        // Each view gets its own cache, because the camera and the scale differ
                        // from view to view.
                        renderStates[view.Id] = cache = new ArrowRenderState();
                    }
                    // A mesh is rebuilt when the revision, eye, forward, up, pixel scale or centre
                    // depth changes, or when the drawer is not ready.
                    if (!cache.IsCurrent(revision, eye, right, up, frame))
                    {
                        this.BuildArrows(cache, View, right);
                        cache.stateRevision = revision;
                        cache.eyePosition = eye;
                        cache.forward = right;
                        cache.up = up;
                        cache.scale = frame.PixelScale;
                        cache.depthOffset = frame.DepthAtCenter;
                    }
                    // Drawing stays under the lock, so Reset cannot dispose this drawer meanwhile.
                    cache.geometry.Draw();
                }
            }
            catch (Exception exception)
            {
                Log.Warn("Move MEP arrows: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds the triangles of all arrows and markers of the view, each over a dark outline set behind
        /// it, and hands them to the cached drawer.
        /// </summary>
        private void BuildArrows(ArrowRenderState cache, View View, XYZ order)
        {
            List<XYZ> vertices = new List<XYZ>();
            List<ColorWithTransparency> colors = new List<ColorWithTransparency>();
            List<int> result = new List<int>();
            List<AdjustmentState> targets = this.GetArrows(View);
            foreach (AdjustmentState target in targets)
            {
                // Extend and retract are green, up and down blue, the two turns purple, and left
                // and right red.
                ColorWithTransparency color = target.Direction == AdjustDirection.Forward || target.Direction == AdjustDirection.Backward ? ArrowColor : target.Direction == AdjustDirection.Up || target.Direction == AdjustDirection.Down ? ShaftColor : target.Direction == AdjustDirection.Clockwise || target.Direction == AdjustDirection.CounterClockwise ? AxisColor : PlaneColor;
                if (target.Points != null)
                {
                    // Curved arrow: a ribbon along the polyline.
                    AddCurvedArrow(target, order, OutlineWidth, order * (target.Distance * OutlineShift), OutlineColor, vertices, colors, result);
                    AddCurvedArrow(target, order, 0.0, XYZ.Zero, color, vertices, colors, result);
                }
                else
                {
                    AddStraightArrow(target, order, OutlineWidth, order * (target.Distance * OutlineShift), OutlineColor, vertices, colors, result);
                    AddStraightArrow(target, order, 0.0, XYZ.Zero, color, vertices, colors, result);
                }
            }
            // The Extend arrow is taken as the one entry per group, so each group gets exactly one
            // marker.
            foreach (AdjustmentState target in targets.Where(t => t.Direction == AdjustDirection.Forward))
            {
                // A marker where each group of arrows stands.
                double scale = target.Distance;
                // The marker uses the same pull toward the eye as the arrows in GetArrows, so it
                // sits among them.
                XYZ origin = (target.Index == 0 ? startPoint : target.Index == 1 ? endPoint : (startPoint + endPoint) / 2.0) - order * (this.pipeRadius * 1.2 + 30.0 * scale);
                AddMarker(origin, 5.0 * scale, order, OutlineColor, vertices, colors, result, order * (scale * 2.0));
                AddMarker(origin, 3.5 * scale, order, target.Index == 2 ? MiddleMarkerColor : EndMarkerColor, vertices, colors, result, XYZ.Zero);
            }
            cache.geometry.DrawTriangles(vertices, result.ToArray(), colors);
        }

        /// <summary>
        /// A curved arrow: a ribbon along the polyline around its centre, and a head at its end.
        /// </summary>
        private static void AddCurvedArrow(AdjustmentState target, XYZ order, double bias, XYZ offset, ColorWithTransparency color, List<XYZ> vertices, List<ColorWithTransparency> colors, List<int> indices)
        {
            double scale = target.Distance;
            double radius = (3.0 + bias) * scale;
            List<XYZ> line = target.Points;
            // The ribbon stops three points before the end, and the last two spans are left for
            // the head. With 25 points there are 22 ribbon spans.
            int lastSpan = line.Count - 3;
            for (int span = 0; span < lastSpan; span++)
            {
                XYZ outer = line[span] + offset;
                XYZ inner = line[span + 1] + offset;
                // Widening along the radius from the centre keeps the ribbon flat in the circle's
                // plane, at 3 px each side.
                XYZ sideways = (line[span] - target.StartPoint).Normalize() * radius;
                XYZ otherSide = (line[span + 1] - target.StartPoint).Normalize() * radius;
                int first = vertices.Count;
                vertices.AddRange(new XYZ[] { outer + sideways, outer - sideways, inner - otherSide, inner + otherSide });
                for (int fill = 0; fill < 4; fill++)
                {
                    colors.Add(color);
                }
                AddTriangles(indices, first, 0, 1, 2, 0, 2, 3);
            }
            XYZ tip = line[lastSpan] + offset;
            XYZ point = line[line.Count - 1] + offset;
            XYZ ahead = (point - tip).Normalize();
            XYZ across = (line[lastSpan] - target.StartPoint).Normalize();
            double head = (8.5 + bias) * scale;
            int last = vertices.Count;
            // The head is 8.5 px each side of the ribbon, and its tip reaches 4 px past the last
            // point.
            vertices.AddRange(new XYZ[] { tip + across * head, tip - across * head, point + ahead * (bias * scale * 2.0 + 4.0 * scale) });
            for (int fill = 0; fill < 3; fill++)
            {
                colors.Add(color);
            }
            AddTriangles(indices, last, 0, 1, 2);
        }

        /// <summary>
        /// A straight arrow: a shaft and a head, spread across the view direction; an arrow seen along its
        /// own axis becomes a square.
        /// </summary>
        private static void AddStraightArrow(AdjustmentState target, XYZ order, double bias, XYZ offset, ColorWithTransparency color, List<XYZ> vertices, List<ColorWithTransparency> colors, List<int> indices)
        {
            double scale = target.Distance;
            XYZ shaft = target.EndPoint - target.StartPoint;
            double length = shaft.GetLength();
            if (length < 1e-9)
            {
                return;
            }
            XYZ along = shaft / length;
            XYZ sideways = along.CrossProduct(order);
            // An arrow pointing almost along the view has no width on screen, so a square 6.5 px
            // across its centre is drawn instead.
            if (sideways.GetLength() < 0.15)
            {
                AddMarker(target.StartPoint, (6.5 + bias) * scale, order, color, vertices, colors, indices, offset);
                return;
            }
            sideways = sideways.Normalize();
            // The shaft is 2.25 px each side, the head 6.5 px each side, and the head 11 px long.
            // The outline adds the bias to the widths and the ends.
            double radius = (2.25 + bias) * scale;
            double half = (6.5 + bias) * scale;
            double extent = HeadLength * scale;
            XYZ origin = target.StartPoint - along * (bias * scale) + offset;
            XYZ otherSide = target.EndPoint - along * extent + offset;
            XYZ tip = target.EndPoint + along * (bias * scale * 2.0) + offset;
            int first = vertices.Count;
            vertices.AddRange(new XYZ[] { origin + sideways * radius, origin - sideways * radius, otherSide - sideways * radius, otherSide + sideways * radius, otherSide + sideways * half, otherSide - sideways * half, tip });
            for (int fill = 0; fill < 7; fill++)
            {
                colors.Add(color);
            }
            AddTriangles(indices, first, 0, 1, 2, 0, 2, 3, 4, 5, 6);
        }

        /// <summary>
        /// A square facing the view direction around a point.
        /// </summary>
        private static void AddMarker(XYZ target, double span, XYZ order, ColorWithTransparency color, List<XYZ> vertices, List<ColorWithTransparency> colors, List<int> indices, XYZ offset)
        {
            // The square lies at right angles to order. When order is close to Z, X is used
            // instead to find the square's sides.
            XYZ sideways = order.CrossProduct(XYZ.BasisZ);
            if (sideways.GetLength() < 0.1)
            {
                sideways = order.CrossProduct(XYZ.BasisX);
            }
            sideways = sideways.Normalize();
            XYZ otherSide = sideways.CrossProduct(order).Normalize();
            XYZ center = target + offset;
            int first = vertices.Count;
            vertices.AddRange(new XYZ[] { center + sideways * span, center + otherSide * span, center - sideways * span, center - otherSide * span });
            for (int fill = 0; fill < 4; fill++)
            {
                colors.Add(color);
            }
            AddTriangles(indices, first, 0, 1, 2, 0, 2, 3);
        }

        /// <summary>
        /// Appends the triangles in both windings, so that they show from either side.
        /// </summary>
        private static void AddTriangles(List<int> indices, int first, params int[] corners)
        {
            // Each triangle is added in both windings, so culling by facing never hides it.
            for (int i = 0; i + 2 < corners.Length; i += 3)
            {
                indices.AddRange(new int[] { first + corners[i], first + corners[i + 1], first + corners[i + 2] });
                indices.AddRange(new int[] { first + corners[i], first + corners[i + 2], first + corners[i + 1] });
            }
        }
        #endregion

        #region The frame cache

        /// <summary>
        /// The cached arrows of one view, with the camera and the scale they were built for.
        /// </summary>
        private sealed class ArrowRenderState : IDisposable
        {
            #region Fields

            /// <summary>The revision of the ends when the geometry was built.</summary>
            public int stateRevision = -1;
            /// <summary>The eye when the geometry was last computed.</summary>
            public XYZ eyePosition;
            /// <summary>The forward direction when the geometry was last computed.</summary>
            public XYZ forward;
            /// <summary>The up direction when the geometry was last computed.</summary>
            public XYZ up;
            /// <summary>The pixel scale and the depth at the view's centre when the geometry was built.</summary>
            public double scale, depthOffset;
            /// <summary>The drawer that holds the cached mesh.</summary>
            public readonly PrimitiveDrawer geometry = new PrimitiveDrawer();

            #endregion

            #region Queries

            /// <summary>
            /// True when this cache holds the geometry for these parameters and the current pipe ends.
            /// </summary>
            public bool IsCurrent(int serial, XYZ eye, XYZ direction, XYZ up, ViewScaleContext frame)
            {
                // A new cache has a null eyePosition and revision -1, so it is never current.
                return stateRevision == serial && eyePosition != null && eyePosition.IsAlmostEqualTo(eye) && this.forward.IsAlmostEqualTo(direction)
                    && this.up.IsAlmostEqualTo(up) && NearlyEqual(scale, frame.PixelScale) && NearlyEqual(depthOffset, frame.DepthAtCenter) && geometry.IsReady();
            }

            /// <summary>
            /// Equal within a small relative tolerance.
            /// </summary>
            private static bool NearlyEqual(double previous, double current)
            {
                // For example, with 1e-12 relative tolerance, 0.01 and 0.0100000001 count as
                // different.
                return Math.Abs(previous - current) <= 1e-12 * Math.Max(1.0, Math.Abs(previous));
            }
            #endregion

            #region Disposing

            public void Dispose()
            {
                geometry.Dispose();
                // Setting the revision to -1 makes a disposed cache fail IsCurrent.
                stateRevision = -1;
            }
            #endregion
        }
        #endregion

        #region Sizing the arrows

        /// <summary>
        /// How large one screen pixel is in model units in a 3D view.
        /// </summary>
        private sealed class ViewScaleContext
        {
            private readonly bool isPerspective;
            private readonly XYZ eye;
            private readonly XYZ forward;
            private readonly double pixelScale;
            private readonly double depthAtCenter;

            #region Constructors

            /// <param name="uiDocument">The document and its open views; may be null.</param>
            /// <param name="view">The 3D view the frame belongs to.</param>
            /// <param name="eye">The eye position of the view.</param>
            /// <param name="forward">The forward direction of the view.</param>
            /// <param name="across">The direction across the view, perpendicular to the forward and the up direction.</param>
            public ViewScaleContext(UIDocument uiDocument, View3D view, XYZ eye, XYZ forward, XYZ across)
            {
                isPerspective = view.IsPerspective;
                this.eye = eye;
                this.forward = forward;
                // Without an open view to measure, one pixel counts as 2 mm.
                pixelScale = UnitConversion.ToInternalMillimeters(2.0);
                depthAtCenter = 0.0;
                try
                {
                    if (uiDocument != null)
                    {
                        UIView uiView = uiDocument.GetOpenUIViews().FirstOrDefault(otherview => otherview.ViewId == view.Id);
                        if (uiView != null)
                        {
                            // The extent of the zoom corners across the view, divided by the window's width in
                            // pixels, is the size of one pixel; their centre gives the depth where that holds.
                            IList<XYZ> corners = uiView.GetZoomCorners();
                            Rectangle window = uiView.GetWindowRectangle();
                            double width = window.Right - window.Left;
                            // Only the part of the corner diagonal across the screen is measured,
                            // so the view's height does not enter the width.
                            double span = Math.Abs((corners[1] - corners[0]).DotProduct(across));
                            if (width > 0 && span > 0)
                            {
                                pixelScale = span / width;
                                depthAtCenter = ((corners[0] + corners[1]) / 2.0 - eye).DotProduct(forward);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // No open view to measure: keep the default scale.
                }
            }
            #endregion

            #region Queries

            /// <summary>The size of one pixel at the depth of the view's centre.</summary>
            public double PixelScale
            {
                get { return pixelScale; }
            }

            /// <summary>The depth of the view's centre from the eye.</summary>
            public double DepthAtCenter
            {
                get { return depthAtCenter; }
            }

            /// <summary>
            /// How many model units one screen pixel is at the point; in a perspective view it grows with
            /// the depth, and a point at or behind the eye keeps the scale of the view's centre.
            /// </summary>
            public double ScaleAt(XYZ point)
            {
                // An orthographic view has one scale at every depth.
                if (!isPerspective || depthAtCenter <= 1e-9)
                {
                    return pixelScale;
                }
                double depth = (point - eye).DotProduct(forward);
                if (!(depth > 1e-9))
                {
                    return pixelScale;
                }
                // For example, a point twice as deep as the view's centre gets twice the pixel
                // size, so the arrows keep their size on screen.
                return pixelScale * depth / depthAtCenter;
            }
            #endregion
        }
        #endregion
    }
}
