using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using static Autodesk.Revit.DB.ExternalService.ExternalServices;
using Autodesk.Revit.UI;
using App.Commands;

namespace Accounts
{
    /// <summary>
    /// Direct-context 3D server that previews the distances measured with DIM Point in 3D views.
    /// Each measured segment is drawn as three parallel lines with its distance label on a
    /// translucent background, with a marker at either end. A separate marker shows the point
    /// under the cursor while no segment replaces it.
    /// </summary>
    internal sealed class DimPointServer :
        IDirectContext3DServer,
        IExternalServer
    {
        /// <summary>
        /// One server per application, created and registered on first use.
        /// </summary>
        private static DimPointServer instance;

        /// <summary>
        /// Label text height in pixels.
        /// </summary>
        private const double LabelHeightPixels = 27.0;

        private const double MarkerSizePixels = 5.0;

        private const int LinesPerSegment = 3;

        private const double FallbackPixelSize = 2.0;

        /// <summary>
        /// Key of the document the preview belongs to.
        /// </summary>
        private string documentKey;

        /// <summary>
        /// The UI document, used to read the zoom of the open views.
        /// </summary>
        private Autodesk.Revit.UI.UIDocument uiDocument;

        /// <summary>
        /// The point under the cursor, or null.
        /// </summary>
        private Autodesk.Revit.DB.XYZ hoverPoint;

        /// <summary>
        /// Bumped on every change, so cached view geometry is rebuilt.
        /// </summary>
        private int version;

        /// <summary>
        /// Registers the server on first use and resets it for the given document.
        /// Returns null when the direct-context service is not available.
        /// </summary>
        public static DimPointServer Attach(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            // The server is created and registered only once. Later calls only reset its state for
            // the new document.
            if (instance == null)
            {
                DimPointServer server = new DimPointServer();
                MultiServerService service = ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService) as MultiServerService;
                if (service == null)
                {
                    return null;
                }
                service.AddServer(server);
                IList<Guid> activeIds = service.GetActiveServerIds();
                // The id is added to the current active list, so servers that are already active
                // stay on.
                activeIds.Add(ServerId);
                service.SetActiveServers(activeIds);
                instance = server;
            }
            // Revit's render calls read this state under the same lock.
            lock (instance.syncRoot)
            {
                instance.segments.Clear();
                instance.hoverPoint = null;
                // CanExecute compares against this key, so other documents never draw the preview.
                instance.documentKey = DocumentKey(uiDoc.Document);
                instance.uiDocument = uiDoc;
                // A version bump makes every view cache stale, so the next render rebuilds.
                instance.version++;
            }
            return instance;
        }

        /// <summary>
        /// Clear the preview when the command ends, so a stale row cannot linger.
        /// </summary>
        public void Clear()
        {
            lock (syncRoot)
            {
                segments.Clear();
                hoverPoint = null;
                uiDocument = null;
                version++;
                // Disposing releases the meshes of each view. New caches are created on the next
                // render.
                foreach (DimPointServer.ViewCache cache in viewCaches.Values)
                {
                    cache.Dispose();
                }
                viewCaches.Clear();
            }
        }

        /// <summary>
        /// Show a marker at the point under the cursor.
        /// </summary>
        public void SetHoverPoint(Autodesk.Revit.DB.XYZ point)
        {
            lock (syncRoot)
            {
                // Null removes the marker. With no segments, CanExecute then returns false.
                hoverPoint = point;
                version++;
            }
        }

        /// <summary>
        /// Adds a measured segment with its distance label and removes the hover marker.
        /// </summary>
        public void AddSegment(Autodesk.Revit.DB.XYZ start, Autodesk.Revit.DB.XYZ end, string label)
        {
            lock (syncRoot)
            {
                List<DimPointServer.Measurement> list = segments;
                DimPointServer.Measurement measurement = new DimPointServer.Measurement();
                measurement.Start = start;
                measurement.End = end;
                measurement.Label = label;
                list.Add(measurement);
                // A new segment replaces the hover marker until the next hover update.
                hoverPoint = null;
                version++;
            }
        }

        /// <summary>
        /// Ask Revit to redraw the active view, so the preview updates now.
        /// </summary>
        public static void RefreshView(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            try
            {
                uiDoc.RefreshActiveView();
            }
            catch (Exception ex)
            {
                global::WindowGeometry.Log.Warn("DIM Point: could not refresh the view: " + ex.Message);
            }
        }

        /// <summary>
        /// A file that has never been saved has the same empty path in every instance, so the title
        /// is appended to keep two unsaved documents apart.
        /// </summary>
        private static string DocumentKey(Autodesk.Revit.DB.Document document)
        {
            return document.PathName + "|" + document.Title;
        }

        /// <returns>The fixed server id.</returns>
        public Guid GetServerId()
        {
            return ServerId;
        }

        /// <summary>
        /// The Direct Context 3D external service (built-in, stable across Revit versions).
        /// </summary>
        public ExternalServiceId GetServiceId()
        {
            return BuiltInExternalServices.DirectContext3DService;
        }

        /// <returns>Display name.</returns>
        public string GetName()
        {
            return "TormeTia: DIM Point";
        }

        /// <returns>Vendor name.</returns>
        public string GetVendorId()
        {
            return "TORMETIA";
        }

        /// <returns>Short description.</returns>
        public string GetDescription()
        {
            return "Shows the distances measured with DIM Point.";
        }

        /// <returns>Application id.</returns>
        public string GetApplicationId()
        {
            return string.Empty;
        }

        /// <returns>Source id.</returns>
        public string GetSourceId()
        {
            return string.Empty;
        }

        /// <returns>False: the preview has no handles.</returns>
        public bool UsesHandles()
        {
            return false;
        }

        /// <summary>
        /// Only in 3D views of the attached document, and only while a segment or a hover
        /// marker exists.
        /// </summary>
        public bool CanExecute(Autodesk.Revit.DB.View view)
        {
            lock (syncRoot)
            {
                // Besides view type and document, it also needs something to draw, so Revit skips
                // the server otherwise.
                return view is Autodesk.Revit.DB.View3D && view.Document != null && DocumentKey(view.Document) == documentKey && (segments.Count > 0 || hoverPoint != null);
            }
        }

        /// <summary>
        /// Covers both ends of every segment and the hover marker, padded by three metres so the
        /// labels and markers stay inside.
        /// </summary>
        public Outline GetBoundingBox(Autodesk.Revit.DB.View view)
        {
            lock (syncRoot)
            {
                // Both ends of every segment are collected, plus the hover point, so the box
                // covers all drawn anchors.
                List<Autodesk.Revit.DB.XYZ> points = segments.SelectMany(DimPointServer.Selectors.SegmentPointsSelector ?? (DimPointServer.Selectors.SegmentPointsSelector = new Func<DimPointServer.Measurement, IEnumerable<Autodesk.Revit.DB.XYZ>>(DimPointServer.Selectors.Instance.SegmentEnds))).ToList();
                if (hoverPoint != null)
                {
                    points.Add(hoverPoint);
                }
                // An empty preview has no box.
                if (points.Count == 0)
                {
                    return null;
                }
                double padding = UnitConversion.ToInternalMeters(3.0);
                return new Outline(new Autodesk.Revit.DB.XYZ(points.Min(DimPointServer.Selectors.MinXSelector ?? (DimPointServer.Selectors.MinXSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.GetX))) - padding, points.Min(DimPointServer.Selectors.MinYSelector ?? (DimPointServer.Selectors.MinYSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.GetY))) - padding, points.Min(DimPointServer.Selectors.MinZSelector ?? (DimPointServer.Selectors.MinZSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.GetZ))) - padding), new Autodesk.Revit.DB.XYZ(points.Max(DimPointServer.Selectors.MaxXSelector ?? (DimPointServer.Selectors.MaxXSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.ReadX))) + padding, points.Max(DimPointServer.Selectors.MaxYSelector ?? (DimPointServer.Selectors.MaxYSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.ReadY))) + padding, points.Max(DimPointServer.Selectors.MaxZSelector ?? (DimPointServer.Selectors.MaxZSelector = new Func<Autodesk.Revit.DB.XYZ, double>(DimPointServer.Selectors.Instance.ReadZ))) + padding));
            }
        }

        /// <summary>
        /// True while there is at least one segment, whose label background is translucent.
        /// </summary>
        public bool UseInTransparentPass(Autodesk.Revit.DB.View view)
        {
            lock (syncRoot)
            {
                return segments.Count > 0;
            }
        }

        /// <summary>
        /// Draws the cached geometry of the view, rebuilding it when the segments or the camera
        /// changed. Label backgrounds go in the transparent pass, lines and markers in the opaque one.
        /// </summary>
        public void RenderScene(Autodesk.Revit.DB.View view, DisplayStyle displayStyle)
        {
            try
            {
                Autodesk.Revit.DB.View3D view3D = view as Autodesk.Revit.DB.View3D;
                if (view3D == null)
                {
                    return;
                }
                // The camera vectors are normalised, so dot products with them give distances in
                // world units.
                ViewOrientation3D orientation = view3D.GetOrientation();
                Autodesk.Revit.DB.XYZ eye = orientation.EyePosition;
                // Right is forward × up, so for a standard camera it points to the screen's right
                // and label text runs left to right.
                Autodesk.Revit.DB.XYZ forward = orientation.ForwardDirection.Normalize();
                Autodesk.Revit.DB.XYZ up = orientation.UpDirection.Normalize();
                Autodesk.Revit.DB.XYZ right = forward.CrossProduct(up).Normalize();
                // The build runs inside the lock, so segments, the hover point and the version
                // cannot change partway through a rebuild.
                lock (syncRoot)
                {
                    // The scale is read fresh on each render because zoom and window size can
                    // change without the camera's eye or direction moving.
                    DimPointServer.ViewScale scale = new DimPointServer.ViewScale(uiDocument, view3D, eye, forward, right);
                    DimPointServer.ViewCache cache;
                    if (!viewCaches.TryGetValue(view3D.Id, out cache))
                    {
                        viewCaches[view3D.Id] = cache = new DimPointServer.ViewCache();
                    }
                    // Rebuilds on a version bump, a camera move, a zoom change or a mesh that is
                    // not ready. Otherwise the cached meshes are drawn as they are.
                    if (!cache.IsCurrent(version, eye, forward, up, scale))
                    {
                        BuildGeometry(cache, scale, eye, forward, up, right);
                    }
                    // Revit calls this once per pass. Drawing the translucent backgrounds only in
                    // the transparent pass keeps them from covering the lines in the opaque pass.
                    if (DrawContext.IsTransparentPass())
                    {
                        cache.TransparentMesh.Draw();
                    }
                    else
                    {
                        cache.OpaqueMesh.Draw();
                        cache.GuideMesh.Draw();
                    }
                }
            }
            catch (Exception ex)
            {
                global::WindowGeometry.Log.Warn("DIM Point preview: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds a view's meshes: a translucent background behind each label, three parallel
        /// lines per segment, a marker at each end and at the hover point, and the label text drawn
        /// three times with a one-pixel offset so it reads bold.
        /// </summary>
        private void BuildGeometry(DimPointServer.ViewCache cache, DimPointServer.ViewScale scale, Autodesk.Revit.DB.XYZ eye, Autodesk.Revit.DB.XYZ forward, Autodesk.Revit.DB.XYZ up, Autodesk.Revit.DB.XYZ right)
        {
            List<Autodesk.Revit.DB.XYZ> backgroundPoints = new List<Autodesk.Revit.DB.XYZ>();
            List<int> backgroundIndices = new List<int>();
            List<Autodesk.Revit.DB.XYZ> lineVertices;
            List<Autodesk.Revit.DB.ColorWithTransparency> lineColors;
            List<int> lineIndices;
            List<Autodesk.Revit.DB.XYZ> markerPoints;
            List<int> markerIndices;
            foreach (DimPointServer.Measurement segment in segments)
            {
                // The label is sized at the segment's midpoint, so in perspective a far segment
                // gets a label that keeps the same size on screen.
                double pixel = scale.ScaleAt((segment.Start + segment.End) / 2.0);
                Autodesk.Revit.DB.XYZ origin;
                double width;
                double height;
                LayoutLabel(segment, forward, up, right, pixel, out origin, out width, out height);
                // The margin is 35% of the text height. At 27 pixels of text this is about 9.5
                // pixels on each side.
                double margin = height * 0.35;
                // Forward points away from the eye, so this pushes the background slightly behind
                // the text drawn at the same origin.
                Autodesk.Revit.DB.XYZ depthOffset = forward * (height * 0.05);
                int first = backgroundPoints.Count;
                // The corners go bottom-left, bottom-right, top-right, top-left. Indices 0-1-2 and
                // 0-2-3 split the quad into two triangles.
                backgroundPoints.Add(origin - right * margin - up * margin + depthOffset);
                backgroundPoints.Add(origin + right * (width + margin) - up * margin + depthOffset);
                backgroundPoints.Add(origin + right * (width + margin) + up * (height + margin) + depthOffset);
                backgroundPoints.Add(origin - right * margin + up * (height + margin) + depthOffset);
                backgroundIndices.AddRange(new int[]
                {
                    first,
                    first + 1,
                    first + 2,
                    first,
                    first + 2,
                    first + 3
                });
            }
            // Every background vertex gets the same translucent white, so the quad has no
            // gradient.
            cache.TransparentMesh.DrawTriangles(backgroundPoints, backgroundIndices.ToArray(), backgroundPoints.Select(DimPointServer.Selectors.GhostColorSelector ?? (DimPointServer.Selectors.GhostColorSelector = new Func<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.ColorWithTransparency>(DimPointServer.Selectors.Instance.GhostColor))).ToList());
            lineVertices = new List<Autodesk.Revit.DB.XYZ>();
            lineColors = new List<Autodesk.Revit.DB.ColorWithTransparency>();
            lineIndices = new List<int>();
            markerPoints = new List<Autodesk.Revit.DB.XYZ>();
            markerIndices = new List<int>();
            // The hover marker goes first, but it has no effect on draw order because all markers
            // share one mesh.
            if (hoverPoint != null)
            {
                AddMarker(hoverPoint, scale.ScaleAt(hoverPoint) * MarkerSizePixels, right, up, forward, markerPoints, markerIndices);
            }
            foreach (DimPointServer.Measurement segment in segments)
            {
                double pixel = scale.ScaleAt((segment.Start + segment.End) / 2.0);
                // This gives a direction perpendicular to both the segment and the view. The
                // offset lines fan out across the screen instead of along the line of sight.
                Autodesk.Revit.DB.XYZ side = forward.CrossProduct(segment.End - segment.Start);
                // A segment that points straight at the eye gives a near-zero cross product. It
                // falls back to the view's up direction so the lines still separate.
                side = ((side.GetLength() > 1E-09) ? side.Normalize() : up);
                for (int i = 0; i < 3; i++)
                {
                    // With i - 1 the values are -1, 0 and +1, giving three lines one pixel apart
                    // and centred on the segment.
                    Autodesk.Revit.DB.XYZ offset = side * ((double)(i - 1) * pixel);
                    AddLine(segment.Start + offset, segment.End + offset, DimPointServer.LineColor, lineVertices, lineColors, lineIndices);
                }
                AddMarker(segment.Start, scale.ScaleAt(segment.Start) * MarkerSizePixels, right, up, forward, markerPoints, markerIndices);
                AddMarker(segment.End, scale.ScaleAt(segment.End) * MarkerSizePixels, right, up, forward, markerPoints, markerIndices);
                Autodesk.Revit.DB.XYZ labelOrigin;
                double labelWidth;
                double labelHeight;
                // This uses the same inputs as the background pass, so the text lands exactly on
                // its background quad.
                LayoutLabel(segment, forward, up, right, pixel, out labelOrigin, out labelWidth, out labelHeight);
                // The second and third copies are shifted one pixel right and one pixel up, which
                // thickens every stroke.
                Autodesk.Revit.DB.XYZ[] boldOffsets = new Autodesk.Revit.DB.XYZ[]
                {
                    Autodesk.Revit.DB.XYZ.Zero,
                    right * pixel,
                    up * pixel
                };
                for (int j = 0; j < boldOffsets.Length; j++)
                {
                    Autodesk.Revit.DB.XYZ boldOffset = boldOffsets[j];
                    foreach (KeyValuePair<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ> stroke in StrokeFont.GenerateStrokes(segment.Label, labelOrigin + boldOffset, right, up, labelHeight))
                    {
                        AddLine(stroke.Key, stroke.Value, DimPointServer.TextColor, lineVertices, lineColors, lineIndices);
                    }
                }
            }
            // Segment lines and label strokes share one line mesh, and each vertex carries its own
            // colour.
            cache.OpaqueMesh.DrawLines(lineVertices, lineIndices.ToArray(), lineColors);
            cache.GuideMesh.DrawTriangles(markerPoints, markerIndices.ToArray(), markerPoints.Select(DimPointServer.Selectors.AxisColorSelector ?? (DimPointServer.Selectors.AxisColorSelector = new Func<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.ColorWithTransparency>(DimPointServer.Selectors.Instance.AxisColor))).ToList());
            // The state the mesh was built from is stored so IsCurrent can detect the next change.
            cache.Version = version;
            cache.Eye = eye;
            cache.Forward = forward;
            cache.Up = up;
            cache.PixelScale = scale.PixelScale;
            cache.ViewDepth = scale.ViewDepth;
        }

        /// <summary>
        /// Places a segment's label centred above its midpoint and pulled toward the eye; returns
        /// the label's origin, width and height.
        /// </summary>
        private static void LayoutLabel(DimPointServer.Measurement segment, Autodesk.Revit.DB.XYZ forward, Autodesk.Revit.DB.XYZ up, Autodesk.Revit.DB.XYZ right, double pixel, out Autodesk.Revit.DB.XYZ origin, out double width, out double height)
        {
            height = DimPointServer.LabelHeightPixels * pixel;
            // The width comes out as a multiple of the text height, so it scales with the label
            // size.
            width = StrokeFont.MeasureWidth(segment.Label) * height;
            Autodesk.Revit.DB.XYZ middle = (segment.Start + segment.End) / 2.0;
            // The label is centred on the midpoint, raised 0.6 of its height, and pulled toward
            // the eye by two heights so the model is less likely to hide it.
            origin = middle - right * (width / 2.0) + up * (height * 0.6) - forward * (height * 2.0);
        }

        /// <summary>
        /// A diamond of two triangles around a point, moved toward the eye by its own size.
        /// </summary>
        private static void AddMarker(Autodesk.Revit.DB.XYZ point, double size, Autodesk.Revit.DB.XYZ right, Autodesk.Revit.DB.XYZ up, Autodesk.Revit.DB.XYZ forward, List<Autodesk.Revit.DB.XYZ> points, List<int> indices)
        {
            // The centre is moved toward the eye by the marker's own size, so a surface through
            // the point does not hide the diamond.
            Autodesk.Revit.DB.XYZ center = point - forward * size;
            int first = points.Count;
            // Points go right, up, left, down. Triangles 0-1-2 and 0-2-3 make the diamond.
            points.Add(center + right * size);
            points.Add(center + up * size);
            points.Add(center - right * size);
            points.Add(center - up * size);
            indices.AddRange(new int[]
            {
                first,
                first + 1,
                first + 2,
                first,
                first + 2,
                first + 3
            });
        }

        /// <summary>
        /// Appends one line with its colour.
        /// </summary>
        private static void AddLine(Autodesk.Revit.DB.XYZ start, Autodesk.Revit.DB.XYZ end, Autodesk.Revit.DB.ColorWithTransparency color, List<Autodesk.Revit.DB.XYZ> vertices, List<Autodesk.Revit.DB.ColorWithTransparency> colors, List<int> indices)
        {
            // Each index is taken before its vertex is added, so it matches that vertex's
            // position. The vertex and colour lists stay in step.
            indices.Add(vertices.Count);
            vertices.Add(start);
            colors.Add(color);
            indices.Add(vertices.Count);
            vertices.Add(end);
            colors.Add(color);
        }

        // Guards all state that Revit's render calls read.
        private readonly object syncRoot = new object();
        private readonly List<DimPointServer.Measurement> segments = new List<DimPointServer.Measurement>();
        private readonly Dictionary<Autodesk.Revit.DB.ElementId, DimPointServer.ViewCache> viewCaches = new Dictionary<Autodesk.Revit.DB.ElementId, DimPointServer.ViewCache>();

        public DimPointServer()
        {
        }

        /// <summary>The preview server identifier. A fixed GUID keeps the server recognizable.</summary>
        private static readonly Guid ServerId = new Guid("A4C2E7B1-3F58-4D9A-8E61-0B7D2C9F4A13");

        /// <summary>Point markers. Orange.</summary>
        private static readonly Autodesk.Revit.DB.ColorWithTransparency MarkerColor = new Autodesk.Revit.DB.ColorWithTransparency(byte.MaxValue, 120, 0, 0);

        /// <summary>Segment lines. Green.</summary>
        private static readonly Autodesk.Revit.DB.ColorWithTransparency LineColor = new Autodesk.Revit.DB.ColorWithTransparency(0, 170, 60, 0);

        /// <summary>Label text. Dark blue.</summary>
        private static readonly Autodesk.Revit.DB.ColorWithTransparency TextColor = new Autodesk.Revit.DB.ColorWithTransparency(15, 35, 80, 0);

        /// <summary>
        /// Label background. White with alpha 60 of 255, so the model behind stays visible.
        /// </summary>
        private static readonly Autodesk.Revit.DB.ColorWithTransparency LabelBackColor = new Autodesk.Revit.DB.ColorWithTransparency(byte.MaxValue, byte.MaxValue, byte.MaxValue, 60);

        /// <summary>
        /// One measured segment, in world coordinates, with its label.
        /// </summary>
        private sealed class Measurement
        {
            public Autodesk.Revit.DB.XYZ Start;
            public Autodesk.Revit.DB.XYZ End;
            public string Label;

            public Measurement()
            {
            }
        }

        /// <summary>
        /// One view's cached preview geometry, valid while the version, the camera and the
        /// view scale are unchanged.
        /// </summary>
        private sealed class ViewCache : IDisposable
        {
            public Autodesk.Revit.DB.XYZ Eye;
            public Autodesk.Revit.DB.XYZ Forward;
            public Autodesk.Revit.DB.XYZ Up;
            public double PixelScale;
            public double ViewDepth;

            public bool IsCurrent(int currentVersion, Autodesk.Revit.DB.XYZ eye, Autodesk.Revit.DB.XYZ forward, Autodesk.Revit.DB.XYZ up, DimPointServer.ViewScale scale)
            {
                // A new cache has a null Eye and version -1, so it is never current before its
                // first build.
                return Version == currentVersion && Eye != null && Eye.IsAlmostEqualTo(eye) && this.Forward.IsAlmostEqualTo(forward) && this.Up.IsAlmostEqualTo(up) && NearlyEqual(PixelScale, scale.PixelScale) && NearlyEqual(ViewDepth, scale.ViewDepth) && TransparentMesh.IsReady() && OpaqueMesh.IsReady() && GuideMesh.IsReady();
            }

            private static bool NearlyEqual(double first, double second)
            {
                // This is a relative tolerance. For values under 1 it falls back to an absolute
                // 1e-12.
                return Math.Abs(first - second) <= 1E-12 * Math.Max(1.0, Math.Abs(first));
            }

            public void Dispose()
            {
                TransparentMesh.Dispose();
                OpaqueMesh.Dispose();
                GuideMesh.Dispose();
                // After disposal the version cannot match any live version, so the cache is never
                // treated as current.
                Version = -1;
            }

            public int Version = -1;
            public readonly PrimitiveDrawer TransparentMesh = new PrimitiveDrawer();
            public readonly PrimitiveDrawer OpaqueMesh = new PrimitiveDrawer();
            public readonly PrimitiveDrawer GuideMesh = new PrimitiveDrawer();
        }

        /// <summary>
        /// World size per pixel, read from the view's zoom and scaled with depth in perspective views.
        /// </summary>
        private sealed class ViewScale
        {
            private readonly bool isPerspective;
            private readonly Autodesk.Revit.DB.XYZ eye;
            private readonly Autodesk.Revit.DB.XYZ forward;
            private readonly double pixelScale;
            private readonly double viewDepth;

            /// <summary>World size per pixel at the view's centre depth.</summary>
            public double PixelScale
            {
                get { return pixelScale; }
            }

            /// <summary>Distance from the eye to the centre of the zoom rectangle.</summary>
            public double ViewDepth
            {
                get { return viewDepth; }
            }

            public ViewScale(Autodesk.Revit.UI.UIDocument uiDoc, Autodesk.Revit.DB.View3D view, Autodesk.Revit.DB.XYZ eye, Autodesk.Revit.DB.XYZ forward, Autodesk.Revit.DB.XYZ right)
            {
                isPerspective = view.IsPerspective;
                this.eye = eye;
                this.forward = forward;
                // This is the fallback of 2 mm per pixel, used when no open UI view matches or the
                // zoom cannot be read. ViewDepth then stays 0.
                pixelScale = UnitConversion.ToInternalMillimeters(2.0);
                try
                {
                    // Only the open UI view with this view's id gives the zoom and the window
                    // size.
                    UIView uiView = ((uiDoc != null) ? uiDoc.GetOpenUIViews().FirstOrDefault((UIView candidate) => candidate.ViewId == view.Id) : null);
                    if (uiView == null)
                    {
                        return;
                    }
                    IList<Autodesk.Revit.DB.XYZ> corners = uiView.GetZoomCorners();
                    Autodesk.Revit.DB.Rectangle rectangle = uiView.GetWindowRectangle();
                    double pixels = rectangle.Right - rectangle.Left;
                    // The zoom diagonal is projected onto the screen's right axis to get the
                    // visible world width. For example, 20 world units across 1000 pixels gives
                    // 0.02 per pixel.
                    double worldWidth = Math.Abs((corners[1] - corners[0]).DotProduct(right));
                    if (pixels > 0.0 && worldWidth > 0.0)
                    {
                        pixelScale = worldWidth / pixels;
                        // This is the depth of the zoom centre along the view direction, the depth
                        // at which PixelScale holds.
                        viewDepth = (((corners[0] + corners[1]) / 2.0 - eye).DotProduct(forward));
                    }
                }
                catch (Exception)
                {
                }
            }

            public double ScaleAt(Autodesk.Revit.DB.XYZ point)
            {
                // Orthographic views have one scale at every depth, and so does a view whose depth
                // could not be measured.
                if (!isPerspective || viewDepth <= 1E-09)
                {
                    return pixelScale;
                }
                double depth = (point - eye).DotProduct(forward);
                // Points at or behind the eye have no usable depth, so they get the centre scale.
                if (!(depth > 1E-09))
                {
                    return pixelScale;
                }
                // Size grows in proportion to depth. With 0.02 per pixel at depth 50, a point at
                // depth 100 gets 0.04.
                return pixelScale * depth / viewDepth;
            }
        }

        /// <summary>
        /// Cached delegates for the point, coordinate and colour selectors.
        /// </summary>
        [Serializable]
        private sealed class Selectors
        {
            public static Func<DimPointServer.Measurement, IEnumerable<Autodesk.Revit.DB.XYZ>> SegmentPointsSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MinXSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MinYSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MinZSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MaxXSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MaxYSelector;

            public static Func<Autodesk.Revit.DB.XYZ, double> MaxZSelector;

            public static Func<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.ColorWithTransparency> GhostColorSelector;

            public static Func<Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.ColorWithTransparency> AxisColorSelector;

            public static readonly DimPointServer.Selectors Instance = new DimPointServer.Selectors();

            public Selectors()
            {
            }

            internal IEnumerable<Autodesk.Revit.DB.XYZ> SegmentEnds(DimPointServer.Measurement segment)
            {
                return new Autodesk.Revit.DB.XYZ[]
                {
                    segment.Start,
                    segment.End
                };
            }

            internal double GetX(Autodesk.Revit.DB.XYZ point)
            {
                return point.X;
            }

            internal double GetY(Autodesk.Revit.DB.XYZ point)
            {
                return point.Y;
            }

            internal double GetZ(Autodesk.Revit.DB.XYZ point)
            {
                return point.Z;
            }

            internal double ReadX(Autodesk.Revit.DB.XYZ point)
            {
                return point.X;
            }

            internal double ReadY(Autodesk.Revit.DB.XYZ point)
            {
                return point.Y;
            }

            internal double ReadZ(Autodesk.Revit.DB.XYZ point)
            {
                return point.Z;
            }

            internal Autodesk.Revit.DB.ColorWithTransparency GhostColor(Autodesk.Revit.DB.XYZ point)
            {
                return DimPointServer.LabelBackColor;
            }

            internal Autodesk.Revit.DB.ColorWithTransparency AxisColor(Autodesk.Revit.DB.XYZ point)
            {
                return DimPointServer.MarkerColor;
            }
        }
    }
}
