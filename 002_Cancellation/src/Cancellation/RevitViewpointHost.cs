/*
 * Runs window requests against the active Revit model from one shared instance. Each request
 * becomes a job that is queued before the external event is raised. Execute later takes jobs off
 * in order, in Revit's API context, and logs any exception so the jobs after it still run. OnModel
 * gives a fallback answer when no model is open. Between jobs the instance keeps state: the view
 * and camera for one Back step, and the one marker shape it placed. A viewpoint is read out
 * through CameraOf and BoxOf, and written back through Show and BoundingBoxOf.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitBoard.Checks;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace Cancellation
{
    /// <summary>
    /// The Revit side of every LorreNia window. A window's call is queued and run in Revit's API
    /// context through one external event; its answer goes back through the callback, on Revit's
    /// thread, which is also the windows' thread.
    /// </summary>
    internal sealed class RevitViewpointHost : IViewpointHost, IExternalEventHandler
    {
        private static RevitViewpointHost instance;
        /// <summary>
        /// Made on the first read of Instance with no lock, so that first read has to happen in the
        /// API context the constructor needs.
        /// </summary>
        internal static RevitViewpointHost Instance => instance ??= new RevitViewpointHost();

        private const string NoModel = "Open a project model first.";
        /// <summary>
        /// Jobs can be added from any thread while Execute is taking them off; they run in the
        /// order they came.
        /// </summary>
        private readonly ConcurrentQueue<Action<UIApplication>> jobs = new ConcurrentQueue<Action<UIApplication>>();
        private readonly ExternalEvent externalEvent;

        /// <summary>Made on first use, by a command or the self-test: in Revit's API context, where an external event must be made.</summary>
        private RevitViewpointHost() { externalEvent = ExternalEvent.Create(this); }

        /// <summary>The view and camera before the last restore, for Back; one step only.</summary>
        private ElementId previousView;
        /// <summary>
        /// Null when the view before a restore was not a usable 3D view; Back then only makes that
        /// view active again.
        /// </summary>
        private Camera previousCamera;

        /// <summary>The marker shown now, and its model.</summary>
        private Document markerDocument;
        /// <summary>
        /// The marker id is kept with its model, so an id is never deleted from a different open
        /// model.
        /// </summary>
        private ElementId markerId;

        public string GetName() => "LorreNia";

        /// <summary>
        /// One raise can run several jobs, and raises that arrive before Revit gets to it find the
        /// queue already empty; a job that throws is logged and its callback is not called.
        /// </summary>
        public void Execute(UIApplication app)
        {
            while (jobs.TryDequeue(out var job))
            {
                try { job(app); }
                catch (Exception e) { Log.Write("host: " + e); }
            }
        }

        private void Run(Action<UIApplication> job)
        {
            // The job goes into the queue before the raise, so it is there whenever Execute runs.
            jobs.Enqueue(job);
            externalEvent.Raise();
        }

        /// <summary>Runs work on the active model and answers with its result, or with what none gives when no model is open.</summary>
        private void OnModel<T>(Func<UIDocument, T> work, Action<T> done, Func<T> none) =>
            Run(app => { var ui = app.ActiveUIDocument; var answer = ui == null ? none() : work(ui); done?.Invoke(answer); });

        // --- IViewpointHost ---

        public void Capture(Action<CaptureResult> done) => Run(app => done(CaptureView(app)));
        public void Restore(Viewpoint viewpoint, Action<string> done) => Run(app => done?.Invoke(ApplyViewpoint(app, viewpoint)));
        public void Back(Action<string> done) => Run(app => done?.Invoke(GoBackToPreviousView(app)));
        /// <summary>
        /// Read directly, without a job: it reflects the last restore or Back that has finished.
        /// </summary>
        public bool CanGoBack => previousView != null;

        public void ReadSelection(Action<SelectionInfo> done) =>
            OnModel(ui => ReadSelectionInfo(ui, null), done, () => new SelectionInfo { Error = NoModel });

        public void SelectElements(IList<string> uniqueIds, Action<string> done) => OnModel(ui =>
        {
            // Ids that no longer resolve are dropped, and only the elements still found are
            // selected.
            var ids = (uniqueIds ?? new List<string>()).Select(id => ui.Document.GetElement(id)).Where(e => e != null).Select(e => e.Id).ToList();
            // A null answer means success; any string is the message to show.
            if (ids.Count == 0) return "The elements are not in this model (any more).";
            ui.Selection.SetElementIds(ids);
            return null;
        }, done, () => NoModel);

        /// <summary>
        /// A using on null disposes nothing, so where the stop window is not available the check
        /// runs without a guard.
        /// </summary>
        public void RunGapCheck(GapCheckOptions options, Action<GapCheckResult> done) => OnModel(ui =>
        {
            // Begin clears a stop asked for in an earlier check; the stop window needs Windows.
            using (OperatingSystem.IsWindows() ? StopGuard.Begin("Ceiling gaps") : null)
                return GapChecks.FindCeilingGaps(ui, options);
        }, done, () => new GapCheckResult { Error = NoModel });

        /// <summary>
        /// The 0 only fills OnModel's answer type; done is called whether or not a model is open.
        /// </summary>
        public void ShowMarker(Box marker, Action done, bool sphere = false) => OnModel(ui => { ShowMarkerIn(ui.Document, marker, sphere); return 0; }, _ => done?.Invoke(), () => 0);

        public void ListClashCategories(Action<List<ClashCategory>> done) =>
            OnModel(ui => ClashDetector.ListCategories(ui.Document), done, () => new List<ClashCategory>());

        public void RunClashTest(ClashTest test, int maxResults, Action<ClashCellResult> done) => OnModel(ui =>
        {
            using (OperatingSystem.IsWindows() ? StopGuard.Begin("Clash test") : null)
                return ClashDetector.Run(ui.Document, test, maxResults);
        }, done, () => new ClashCellResult { Error = NoModel });

        public void ListPointClouds(Action<List<CloudInfo>> done) => OnModel(CloudChecks.ListPointClouds, done, () => new List<CloudInfo>());
        public void SetCloudColour(CloudColourRequest request, Action<string> done) => OnModel(ui => CloudChecks.ApplyPointCloudColours(ui, request), done, () => NoModel);
        public void MakeDeviationMap(DeviationRequest request, Action<DeviationResult> done) =>
            OnModel(ui => CloudChecks.RunDeviationMap(ui, request), done, () => new DeviationResult { Error = NoModel });
        public void RecolourDeviationMap(DeviationRequest request, DeviationResult map, Action<DeviationResult> done) =>
            OnModel(ui => CloudChecks.RecolourDeviationMap(ui, request, map), done, () => new DeviationResult { Error = NoModel });
        public void MakeFilteredCloud(FilterRequest request, Action<FilterResult> done) =>
            OnModel(ui => CloudChecks.RunPointFilter(ui, request), done, () => new FilterResult { Error = NoModel });
        public void RemoveLorreNiaClouds(IList<string> typeIds, Action<string> done) => OnModel(ui => CloudChecks.RemovePointClouds(ui, typeIds), done, () => NoModel);

        // --- views ---

        /// <summary>The user's own 3D view: "{3D - user}" in a work-shared model, else "{3D}".</summary>
        internal static View3D FindViewByName(Document doc, string userName) =>
            new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate)
                .OrderBy(v => v.Name == "{3D - " + userName + "}" ? 0 : 1)
                .FirstOrDefault(v => v.Name == "{3D - " + userName + "}" || v.Name == "{3D}");

        /// <summary>Makes the user's own 3D view; inside a transaction.</summary>
        internal static View3D CreateDefaultView(Document doc, string userName)
        {
            // First throws when the model has no 3D view family type.
            var family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(f => f.ViewFamily == ViewFamily.ThreeDimensional);
            View3D view = View3D.CreateIsometric(doc, family.Id);
            // The name is the one FindViewByName looks for, so later searches find this view.
            view.Name = doc.IsWorkshared ? "{3D - " + userName + "}" : "{3D}";
            return view;
        }

        /// <summary>The active 3D view as a camera, with a picture of it and the selection.</summary>
        internal static CaptureResult CaptureView(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            if (ui == null) return new CaptureResult { Error = NoModel };
            // Model name and selection are filled before the 3D check, so a refused capture still
            // reports them.
            var result = new CaptureResult { ModelName = ui.Document.Title, Selection = ReadSelectionInfo(ui, null) };
            if (!(ui.ActiveView is View3D view) || view.IsTemplate)
            {
                result.NotA3DView = true;
                result.Error = "Open a 3D view: a viewpoint keeps a 3D camera.";
                return result;
            }
            result.Camera = CameraOf(ui, view);
            // A failed picture is only logged: the capture still returns its camera, with no Shot.
            try { result.Shot = Picture(app, ui, view); }
            catch (Exception e) { Log.Write("viewpoint: no picture: " + e.Message); }
            return result;
        }

        private static Camera CameraOf(UIDocument ui, View3D view)
        {
            ViewOrientation3D orientation = view.GetOrientation();
            var camera = new Camera
            {
                IsPerspective = view.IsPerspective,
                Eye = Vec(orientation.EyePosition), Forward = Vec(orientation.ForwardDirection), Up = Vec(orientation.UpDirection),
                SectionBoxActive = view.IsSectionBoxActive,
                SectionBox = view.IsSectionBoxActive ? BoxOf(view.GetSectionBox()) : null,
                CropActive = view.CropBoxActive, CropBox = BoxOf(view.CropBox),
                DisplayStyle = (int)view.DisplayStyle, DetailLevel = (int)view.DetailLevel,
                SourceViewName = view.Name,
                Selection = ui.Selection.GetElementIds().Select(id => ui.Document.GetElement(id)?.UniqueId).Where(id => id != null).ToList()
            };
            // Zoom corners come from the view's open window and are kept only as a pair; a view
            // with no open window has none.
            IList<XYZ> corners = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id)?.GetZoomCorners();
            if (corners != null && corners.Count == 2) { camera.ZoomMin = Vec(corners[0]); camera.ZoomMax = Vec(corners[1]); }
            return camera;
        }

        /// <summary>The view's part of Revit's window as a PNG: printed from the window, else grabbed from the screen.</summary>
        private static byte[] Picture(UIApplication app, UIDocument ui, View3D view)
        {
            UIView uiView = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
            if (uiView == null) return null;
            Rectangle r = uiView.GetWindowRectangle();
            // Width and height come from the window rectangle, e.g. Left 100 and Right 900 give
            // 800; when the own-window capture gives nothing, Revit is brought forward and the
            // same area is grabbed from the screen.
            var image = ScreenCapture.CaptureOwnWindowArea(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, out _);
            if (image == null)
            {
                ScreenCapture.BringToFront(app.MainWindowHandle);
                image = ScreenCapture.Capture(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            if (image == null) return null;
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (var stream = new MemoryStream()) { encoder.Save(stream); return stream.ToArray(); }
        }

        /// <summary>Shows a viewpoint in the active 3D view, else in the user's own 3D view (made when missing); Back returns to what was shown.</summary>
        internal string ApplyViewpoint(UIApplication app, Viewpoint viewpoint)
        {
            var ui = app.ActiveUIDocument;
            if (ui == null) return NoModel;
            if (viewpoint?.Camera == null) return "This viewpoint keeps no camera.";
            Document doc = ui.Document;
            View active = ui.ActiveView;
            // The view and camera shown now are read before Show changes anything, because they
            // are what Back returns to.
            ElementId before = active?.Id;
            Camera beforeCamera = active is View3D shown && !shown.IsTemplate ? CameraOf(ui, shown) : null;
            // When the active view is not a usable 3D view, the user's own 3D view is used; if
            // that is missing too, view is null and Show makes it.
            View3D view = active is View3D open && !open.IsTemplate ? open : FindViewByName(doc, app.Application.Username);
            string error = Show(ui, view, viewpoint.Camera, app.Application.Username);
            // On failure the earlier Back state stays, so Back still returns to the view before
            // the last successful restore.
            if (error != null) return error;
            // One step only: each successful restore overwrites what Back goes to.
            previousView = before;
            previousCamera = beforeCamera;
            return null;
        }

        /// <summary>Back to the view and camera shown before the last restore, once.</summary>
        internal string GoBackToPreviousView(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            if (ui == null) return NoModel;
            if (previousView == null) return "There is no view to go back to.";
            View view = ui.Document.GetElement(previousView) as View;
            Camera camera = previousCamera;
            // Cleared before the view is checked, so Back is used up even when it fails.
            previousView = null;
            previousCamera = null;
            if (view == null) return "The view shown before is not in the model any more.";
            // Show does not record a previous view, so a second Back finds nothing to go to.
            if (view is View3D view3D && camera != null) return Show(ui, view3D, camera, app.Application.Username);
            ui.ActiveView = view;
            return null;
        }

        private static string Show(UIDocument ui, View3D view, Camera camera, string userName)
        {
            Document doc = ui.Document;
            // Making the view and setting the camera share one transaction, so a failure rolls
            // back all of it, a newly made view included.
            using (var transaction = new Transaction(doc, "LorreNia: go to view"))
            {
                transaction.Start();
                try
                {
                    if (view == null) view = CreateDefaultView(doc, userName);
                    // When the view cannot switch projection, the camera is applied in the
                    // projection the view already has.
                    if (camera.IsPerspective != view.IsPerspective && view.CanToggleBetweenPerspectiveAndIsometric())
                    {
                        if (camera.IsPerspective) view.ToggleToPerspective(); else view.ToggleToIsometric();
                    }
                    // ViewOrientation3D takes eye, then up, then forward.
                    view.SetOrientation(new ViewOrientation3D(Xyz(camera.Eye), Xyz(camera.Up), Xyz(camera.Forward)));
                    if (camera.SectionBoxActive && camera.SectionBox != null) view.SetSectionBox(BoundingBoxOf(camera.SectionBox));
                    // A camera without a stored section box turns the view's section box off.
                    view.IsSectionBoxActive = camera.SectionBoxActive && camera.SectionBox != null;
                    if (camera.CropBox != null) view.CropBox = BoundingBoxOf(camera.CropBox);
                    view.CropBoxActive = camera.CropActive && camera.CropBox != null;
                    // 0 is no display style or detail level kept: the view keeps its own.
                    if (camera.DisplayStyle != 0) view.DisplayStyle = (DisplayStyle)camera.DisplayStyle;
                    if (camera.DetailLevel != 0) view.DetailLevel = (ViewDetailLevel)camera.DetailLevel;
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.RollBack();
                    return "The view could not be set: " + e.Message;
                }
            }
            // The view is made active only after the commit, so a rolled-back change is never
            // shown.
            if (ui.ActiveView?.Id != view.Id) ui.ActiveView = view;
            // Zoom corners are applied to isometric views only.
            if (!camera.IsPerspective && camera.ZoomMin != null && camera.ZoomMax != null)
                ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id)?.ZoomAndCenterRectangle(Xyz(camera.ZoomMin), Xyz(camera.ZoomMax));
            var selected = camera.Selection.Select(id => doc.GetElement(id)).Where(e => e != null).Select(e => e.Id).ToList();
            // The selection is replaced by the kept elements that still exist; when none do, the
            // selection is cleared.
            ui.Selection.SetElementIds(selected);
            return null;
        }

        private static Vec Vec(XYZ p) => new Vec(p.X, p.Y, p.Z);
        private static XYZ Xyz(Vec v) => new XYZ(v.X, v.Y, v.Z);

        private static Box BoxOf(BoundingBoxXYZ box)
        {
            if (box == null) return null;
            Transform t = box.Transform;
            // The box's transform is kept with it, so a rotated section box comes back rotated.
            return new Box { Origin = Vec(t.Origin), BasisX = Vec(t.BasisX), BasisY = Vec(t.BasisY), BasisZ = Vec(t.BasisZ), Min = Vec(box.Min), Max = Vec(box.Max) };
        }

        private static BoundingBoxXYZ BoundingBoxOf(Box box)
        {
            // Without an origin the box sits at the model origin; the axes are replaced only when
            // all three are stored, else the identity axes stay.
            Transform t = Transform.Identity;
            if (box.Origin != null) t.Origin = Xyz(box.Origin);
            if (box.BasisX != null && box.BasisY != null && box.BasisZ != null) { t.BasisX = Xyz(box.BasisX); t.BasisY = Xyz(box.BasisY); t.BasisZ = Xyz(box.BasisZ); }
            return new BoundingBoxXYZ { Transform = t, Min = Xyz(box.Min), Max = Xyz(box.Max) };
        }

        // --- selection and places ---

        /// <summary>The given elements, else the selected ones: each with its category, family, type and level; the level and grid place of the first.</summary>
        internal static SelectionInfo ReadSelectionInfo(UIDocument ui, ICollection<ElementId> ids)
        {
            Document doc = ui.Document;
            var info = new SelectionInfo();
            // Given ids take the place of the selection; ids that no longer resolve are skipped.
            foreach (Element e in (ids ?? ui.Selection.GetElementIds()).Select(doc.GetElement).Where(e => e != null))
            {
                var type = doc.GetElement(e.GetTypeId()) as ElementType;
                info.Elements.Add(new ElementInfo
                {
                    Id = e.Id.ToString(), UniqueId = e.UniqueId, Category = e.Category?.Name,
                    Family = (e as FamilyInstance)?.Symbol?.FamilyName ?? type?.FamilyName, Type = type?.Name,
                    Level = (doc.GetElement(e.LevelId) as Level)?.Name
                });
                // Every element is listed, but only the first sets the level and grid place.
                if (info.Elements.Count > 1) continue;
                BoundingBoxXYZ box = e.get_BoundingBox(null);
                XYZ middle = box == null ? null : (box.Min + box.Max) / 2;
                // The element's own level comes first, else the highest level at or below the
                // middle of its bounding box.
                info.Level = info.Elements[0].Level ?? (middle == null ? null : LevelBelow(doc, middle.Z)?.Name);
                if (middle != null) info.Location = DescribeLocation(doc, middle);
            }
            return info;
        }

        /// <summary>
        /// The 1e-6 margin lets a point lying exactly at a level's elevation count as above it.
        /// </summary>
        private static Level LevelBelow(Document doc, double z) =>
            new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Where(l => l.Elevation <= z + 1e-6)
                .OrderByDescending(l => l.Elevation).FirstOrDefault();

        /// <summary>The nearest grid line each way, as "Grid C / 4"; null in a model without grids.</summary>
        internal static string DescribeLocation(Document doc, XYZ point)
        {
            // Only straight grids take part; they are split by whether they run more along X, the
            // north-south group sorts first, and each group gives its nearest grid, so nearest
            // grids C and 4 give "Grid C / 4", and a model with grids one way only gives one name.
            var nearest = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Where(g => g.Curve is Line)
                .Select(g => (grid: g, direction: ((Line)g.Curve).Direction, distance: DistanceInPlan(((Line)g.Curve), point)))
                .GroupBy(g => Math.Abs(g.direction.X) >= Math.Abs(g.direction.Y))
                .OrderBy(side => side.Key)            // the grids running north-south first
                .Select(side => side.OrderBy(g => g.distance).First().grid.Name)
                .ToList();
            return nearest.Count == 0 ? null : "Grid " + string.Join(" / ", nearest);
        }

        private static double DistanceInPlan(Line line, XYZ point)
        {
            XYZ origin = line.Origin, direction = line.Direction;
            double dx = point.X - origin.X, dy = point.Y - origin.Y;
            // Distance in plan from the point to the infinite line, Z ignored: a line through the
            // origin along X and the point (3, 5) give |3*0 - 5*1| / 1 = 5; the 1e-9 floor keeps a
            // vertical direction from dividing by zero.
            return Math.Abs(dx * direction.Y - dy * direction.X) / Math.Max(1e-9, Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y));
        }

        // --- the marker ---

        /// <summary>Shows the marker as a shape of its own in the model (a box, or the ball inside it); null takes it away.</summary>
        private void ShowMarkerIn(Document doc, Box marker, bool sphere)
        {
            using (var transaction = new Transaction(doc, "LorreNia: marker"))
            {
                transaction.Start();
                // The old marker is deleted only when it belongs to this model and still exists;
                // its id is forgotten either way.
                if (markerId != null && ReferenceEquals(markerDocument, doc) && doc.GetElement(markerId) != null) doc.Delete(markerId);
                markerId = null;
                if (marker != null)
                {
                    // A generic model DirectShape holds the marker's solid.
                    DirectShape shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    shape.SetShape(new List<GeometryObject> { MarkerSolid(BoundingBoxOf(marker), sphere, marker.TaperY) });
                    markerDocument = doc;
                    markerId = shape.Id;
                }
                transaction.Commit();
            }
        }

        private static Solid MarkerSolid(BoundingBoxXYZ box, bool sphere, double taperY)
        {
            Transform t = box.Transform;
            XYZ size = box.Max - box.Min;
            if (sphere)
            {
                // The ball fits the smallest side of the box, with a floor of 0.05 so a flat box
                // still gives a ball.
                double radius = Math.Max(0.05, Math.Min(size.X, Math.Min(size.Y, size.Z)) / 2);
                XYZ centre = t.OfPoint((box.Min + box.Max) / 2);
                var frame = new Frame(centre, t.BasisX, t.BasisY, t.BasisZ);
                var profile = new CurveLoop();
                // A half circle from bottom to top through the +X side, closed by the axis line,
                // turned a full circle about BasisZ.
                profile.Append(Arc.Create(centre - t.BasisZ * radius, centre + t.BasisZ * radius, centre + t.BasisX * radius));
                profile.Append(Line.CreateBound(centre + t.BasisZ * radius, centre - t.BasisZ * radius));
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { profile }, 0, 2 * Math.PI);
            }
            // With a taper the Min.X end is TaperY across instead, from the Y = 0 side: a wedge.
            var corners = new[] { new XYZ(box.Min.X, taperY < 0 ? box.Max.Y + taperY : box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z), new XYZ(box.Min.X, taperY > 0 ? box.Min.Y + taperY : box.Max.Y, box.Min.Z) }
                .Select(t.OfPoint).ToList();
            // Corners lie at Min.Z; with Min.Y 0, Max.Y 2 and TaperY 0.5 the Min.X end spans Y 0
            // to 0.5, with -0.5 it spans 1.5 to 2, and with 0 it is a plain box.
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
            // Extruded up along BasisZ by the box height, at least 0.01 so a flat box still makes
            // a solid.
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, t.BasisZ, Math.Max(size.Z, 0.01));
        }
    }
}
