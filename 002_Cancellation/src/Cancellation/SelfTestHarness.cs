/*
 * Runs a scripted end-to-end test of the viewpoint, table, sync and gap-check features inside a
 * live Revit session, and only does so when an environment variable is set. Register hooks Revit's
 * Idling event. Once a model has been open for eight seconds, it builds a SelfTestRunner and
 * raises its ExternalEvent. The runner holds an ordered list of named steps, and each Execute call
 * runs one step in Revit's API context; a 1.5 second dispatcher timer then raises the event again
 * for the next step. Steps hand results forward through runner fields (the default 3D view, saved
 * viewpoints, the picked element, the open window), so they only work in the order they were
 * added. Each check and message is appended to a report that is rewritten to revit-selftest.txt
 * after every line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitBoard.Storage;
using RevitBoard.Checks;
using RevitBoard.Viewpoints;
using RevitBoard.Viewpoints.Sync;
using Viewpoint = RevitBoard.Viewpoints.Viewpoint;
using ElementInfo = RevitBoard.Viewpoints.ElementInfo;
using Ui = RevitBoard.Ui.Log;

namespace Cancellation
{
    /// <summary>
    /// Exercises the viewpoint code from inside Revit when the LORRENIA_SELFTEST
    /// variable points at a writable folder: reads the default 3D view camera,
    /// restores it, goes back, restores from a floor plan, restores a perspective
    /// camera and a section box. Writes shot-1.png, shot-camera.png and the window's
    /// own picture, opens the real Viewpoints window, presses "+ Save view",
    /// "Go to view" and "+ Row" the way a user would, checks the table's Select
    /// button and writes an Excel file. revit-selftest.txt says what worked.
    /// With LORRENIA_SELFTEST_SERVER also set to a sync server it creates a project
    /// there and checks that a row, a change, a picture and presence travel between
    /// two local copies.
    /// LORRENIA_SELFTEST_MODE=gaps runs the gap window instead: opens it, runs the
    /// check, waits for the issues, copies every issue picture and captures the window.
    /// Remove LORRENIA_SELFTEST for real work.
    /// </summary>
    internal static class SelfTestHarness
    {
        /// <summary>
        /// Folder named by LORRENIA_SELFTEST. When it is blank or missing, Register returns before
        /// subscribing anything.
        /// </summary>
        static string Dir;
        /// <summary>
        /// Counts idles seen with a model open while not yet armed. Only its first value matters:
        /// it marks when the eight second wait starts.
        /// </summary>
        static int IdleCount;
        /// <summary>
        /// Set once the runner has been created, so later idles never start a second run.
        /// </summary>
        static bool Armed;
        /// <summary>
        /// The single runner. While it is null, the idling handler keeps requesting immediate
        /// idling.
        /// </summary>
        static SelfTestRunner Queue;
        static DateTime Began;

        /// <summary>
        /// Call this during add-in startup. It reads the folder, creates it if needed, and
        /// subscribes a handler that stays attached for the whole session and keeps asking for
        /// immediate idling until the runner reports Finished.
        /// </summary>
        public static void Register(UIControlledApplication application)
        {
            Dir = Environment.GetEnvironmentVariable("LORRENIA_SELFTEST");
            if (string.IsNullOrWhiteSpace(Dir)) return;
            Directory.CreateDirectory(Dir);
            application.Idling += (sender, e) =>
            {
                // Keep idling events coming until the test has finished
                if (Queue == null || !Queue.Finished) e.SetRaiseWithoutDelay();
                // Arming needs a UIApplication sender with an active document, so idles before a
                // model opens do not start the clock.
                if (!Armed
                    && sender is UIApplication application_ && application_.ActiveUIDocument != null)
                {
                    // First idle with a model open: give the add-in everything else a chance
                    // to start, then start
                    if (IdleCount++ == 0) Began = DateTime.UtcNow;
                    // Example: if the first idle with a model comes at 10:00:00 UTC, the runner
                    // starts on the first idle at or after 10:00:08.
                    if (DateTime.UtcNow - Began >= TimeSpan.FromSeconds(8))
                    {
                        Armed = true;
                        Queue = new SelfTestRunner(Dir);
                        Queue.Start();
                    }
                }
            };
        }

        /// <summary>
        /// Runs the named steps one per ExternalEvent call. Implementing IExternalEventHandler lets
        /// each step start transactions and change the active view, which Revit only permits in its
        /// API context.
        /// </summary>
        sealed class SelfTestRunner : IExternalEventHandler
        {
            readonly string OutDir;
            /// <summary>
            /// Everything said so far. Say rewrites it to disk in full after each line.
            /// </summary>
            readonly StringBuilder Report = new StringBuilder();
            /// <summary>
            /// Ordered step names and actions. Done indexes the next one to run.
            /// </summary>
            readonly List<Tuple<string, Action<UIApplication>>> Steps = new List<Tuple<string, Action<UIApplication>>>();
            readonly ExternalEvent Event;
            readonly RevitViewpointHost Host = RevitViewpointHost.Instance;
            /// <summary>
            /// Index of the next step. GapWait moves it forward to skip the remaining waits.
            /// </summary>
            int Done;
            /// <summary>
            /// Number of failed checks, including steps that threw. Zero at the end gives ALL
            /// PASSED.
            /// </summary>
            int Failures;
            View3D Default3D;             // the model's default 3D view from the start, for "Back" to return to
            int ViewCount;                // 3D view count at the start
            /// <summary>
            /// Viewpoint 1's look direction, set by OpenDefault3D and checked after every restore
            /// to viewpoint 1.
            /// </summary>
            XYZ Forward;
            /// <summary>
            /// The turned-away direction. Back must return to it, and Go to view must move away
            /// from it.
            /// </summary>
            XYZ Elsewhere;
            /// <summary>
            /// Look direction of the perspective camera made by MakeCamera.
            /// </summary>
            XYZ CameraDir;
            Viewpoint V1;
            Viewpoint CameraV;
            Viewpoint BoxV;
            Element PickedElement;
            /// <summary>
            /// Table row count before + Row, so CheckRow can expect exactly one more.
            /// </summary>
            int RowsBefore;
            /// <summary>
            /// Filled by the Select callback. An empty string means success, other text is the
            /// reported problem, and null means the callback has not run.
            /// </summary>
            string PickError;
            ViewpointWindow Window;
            /// <summary>
            /// Saved-entry count when the window opened, or -1 if the window or its store was
            /// missing.
            /// </summary>
            int WindowRows;

            /// <summary>
            /// Creating the ExternalEvent here ties every later Raise to this instance. The gaps
            /// mode fills a different step list and skips all the viewpoint steps.
            /// </summary>
            public SelfTestRunner(string outDir)
            {
                OutDir = outDir;
                Event = ExternalEvent.Create(this);
                if (Environment.GetEnvironmentVariable("LORRENIA_SELFTEST_MODE") == "gaps")
                {
                    StepsForGaps();
                    return;
                }
                // Order matters: later steps read fields such as Default3D, Forward, V1 and Window
                // that earlier steps set.
                Steps.Add(Tuple.Create("open the default 3D view", new Action<UIApplication>(OpenDefault3D)));
                Steps.Add(Tuple.Create("save viewpoint 1 from the default 3D view", new Action<UIApplication>(SaveViewpoint1)));
                Steps.Add(Tuple.Create("turn the view away", new Action<UIApplication>(TurnAway)));
                Steps.Add(Tuple.Create("Go to viewpoint 1 in the active 3D view", new Action<UIApplication>(GoToV1)));
                Steps.Add(Tuple.Create("Back", new Action<UIApplication>(GoBack)));
                Steps.Add(Tuple.Create("open a floor plan", new Action<UIApplication>(OpenPlan)));
                Steps.Add(Tuple.Create("Go to viewpoint 1 from the plan", new Action<UIApplication>(GoToV1FromPlan)));
                // Camera: the 3D view becomes perspective, and back
                Steps.Add(Tuple.Create("make a camera view", new Action<UIApplication>(MakeCamera)));
                Steps.Add(Tuple.Create("save the camera viewpoint", new Action<UIApplication>(CaptureCamera)));
                Steps.Add(Tuple.Create("Go to the camera viewpoint in the 3D view", new Action<UIApplication>(GoCamera)));
                Steps.Add(Tuple.Create("Back to the 3D (not camera) view", new Action<UIApplication>(GoBackFromCamera)));
                // Section box
                Steps.Add(Tuple.Create("save a viewpoint with a section box", new Action<UIApplication>(CaptureWithBox)));
                Steps.Add(Tuple.Create("Go to the section box viewpoint", new Action<UIApplication>(GoBox)));
                // The window itself
                Steps.Add(Tuple.Create("open the Viewpoints window", new Action<UIApplication>(OpenWindow)));
                Steps.Add(Tuple.Create("press + Save view", new Action<UIApplication>(WindowSave)));
                Steps.Add(Tuple.Create("check the saved viewpoint", new Action<UIApplication>(WindowCheck)));
                Steps.Add(Tuple.Create("press Go to view", new Action<UIApplication>(WindowGo)));
                Steps.Add(Tuple.Create("check Go to view, close the window", new Action<UIApplication>(WindowGoCheck)));
                // The table: a row the usual way, plus the Select button
                Steps.Add(Tuple.Create("select an element, open the Table tab", new Action<UIApplication>(PickElement)));
                Steps.Add(Tuple.Create("press + Row", new Action<UIApplication>(WindowAddRow)));
                Steps.Add(Tuple.Create("check the new row", new Action<UIApplication>(CheckRow)));
                // Server sync through Revit's ExternalEvent context
                Steps.Add(Tuple.Create("sync server from inside Revit", new Action<UIApplication>(SyncServer)));
                Steps.Add(Tuple.Create("check Select, export Excel, close the window", new Action<UIApplication>(Finish)));
            }

            #region Flow

            public string GetName() { return "LorreNia self-test"; }

            /// <summary>
            /// True once Done has passed the last step. The idling handler stops requesting
            /// immediate idles from then on.
            /// </summary>
            public bool Finished { get { return Done >= Steps.Count; } }

            public void Start() { Event.Raise(); }

            /// <summary>
            /// Runs one step per call and returns early once all have run. A step that throws
            /// counts as one failure under its own name, and the chain still moves on to the next
            /// step.
            /// </summary>
            public void Execute(UIApplication app)
            {
                if (Done >= Steps.Count) return;
                var step = Steps[Done++];
                Say("-- " + step.Item1);
                try { step.Item2(app); }
                catch (Exception err) { Check(step.Item1 + " threw " + err.GetType().Name + ": " + err.Message, false); }
                // Let the window and idling settle before the next step
                if (Done < Steps.Count)
                {
                    // The timer ticks on the dispatcher of the thread running Execute. It is
                    // stopped inside its first tick, so it raises the event only once per step.
                    var delay = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    delay.Tick += (s, e) => { delay.Stop(); Event.Raise(); };
                    delay.Start();
                }
                else
                {
                    Say(Failures == 0 ? "ALL PASSED" : Failures + " FAILED");
                    Say("DONE");
                }
            }

            #endregion

            #region Gap check run

            /// <summary>Opens the gap window, runs the check, waits, captures everything.</summary>
            void StepsForGaps()
            {
                // Gap mode fills the report with the gap check's own steps only.
                Steps.Add(Tuple.Create("open the Ceiling Gaps window", new Action<UIApplication>(GapWindowOpen)));
                Steps.Add(Tuple.Create("run the ceiling gap check", new Action<UIApplication>(GapRun)));
                // Sixty wait steps at about 1.5 seconds each give the check roughly 90 seconds
                // before the results are read anyway.
                for (int i = 0; i < 60; i++) Steps.Add(Tuple.Create("wait for the results", new Action<UIApplication>(GapWait)));
                Steps.Add(Tuple.Create("results", new Action<UIApplication>(GapResults)));
                Steps.Add(Tuple.Create("window picture", new Action<UIApplication>(GapShot)));
            }

            GapWindow Gaps;
            string GapsStatus;

            void GapWindowOpen(UIApplication app)
            {
                var document = app.ActiveUIDocument.Document;
                Say("model \"" + document.Title + "\" revit=" + app.Application.VersionNumber);
                // The boards folder sits under the output folder, so the gap store's files land
                // beside the other test output.
                var mc = new ModelContext { Key = "gaps-selftest", Name = document.Title,
                    BoardsFolder = Path.Combine(OutDir, "boards") };
                Gaps = GapWindow.ShowSingle(app.MainWindowHandle, mc, Host);
                Check("window open", Gaps != null);
            }
            /// <summary>
            /// The status text passed to the callback is stored, and GapWait treats any non-null
            /// value as finished.
            /// </summary>
            void GapRun(UIApplication app) { Gaps.RunCheck(new GapCheckOptions(), s => GapsStatus = s); }

            /// <summary>
            /// Done is already past this step when it runs. With 64 steps, setting Done to 62 makes
            /// the next Execute run GapResults, so the remaining waits are skipped.
            /// </summary>
            void GapWait(UIApplication app)
            {
                // Stop waiting once the check has finished
                if (GapsStatus != null) Done = Steps.Count - 2;
            }

            /// <summary>
            /// Reloads the gap store and lists each issue with its picture size, which is 0 when
            /// the picture is absent. Each existing picture is copied as gap-NNN.png, so issue 7
            /// becomes gap-007.png. The first issue is selected before GapShot captures the window.
            /// </summary>
            void GapResults(UIApplication app)
            {
                Check("gap check finished: " + GapsStatus, GapsStatus != null);
                var store = Gaps.Store;
                store.Load();
                foreach (var issue in store.Issues)
                {
                    var shot = store.ShotPath(issue);
                    Say(string.Format("#{0:000} {1,-6} {2} {3} {4} along {5:0} mm  [{6}] picture={7}",
                        issue.Number, issue.Severity, issue.Title, issue.ObstacleKind, issue.ObstacleId,
                        issue.LengthMm, issue.Location, File.Exists(shot) ? new FileInfo(shot).Length : 0L));
                    if (File.Exists(shot))
                        File.Copy(shot, Path.Combine(OutDir, string.Format("gap-{0:000}.png", issue.Number)), true);
                }
                Check("results kept", store.Issues.Count > 0);
                if (store.Issues.Count > 0) Gaps.Select(store.Issues[0].Id);
            }

            void GapShot(UIApplication app)
            {
                CaptureWindow(Gaps, Path.Combine(OutDir, "gap-window.png"));
                Gaps.Close();
            }

            /// <summary>
            /// Renders the window's content element at 96 DPI at its laid-out size, so an
            /// unmeasured window (width below 1) yields no file. Failures only go to the log and
            /// are not counted as test failures.
            /// </summary>
            static void CaptureWindow(Window window, string path)
            {
                try
                {
                    var element = window?.Content as FrameworkElement;
                    if (element == null || element.ActualWidth < 1) return;
                    var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(element);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (var stream = File.Create(path)) encoder.Save(stream);
                }
                catch (Exception err) { Ui.Write("selftest: window picture not saved: " + err.Message); }
            }

            #endregion

            #region Steps

            /// <summary>
            /// Finds the default 3D view for the current user name, creating it in its own
            /// transaction when absent. It then forces the view isometric, aims it along Forward
            /// with the section box off, and makes it active. ViewCount is taken afterwards so
            /// later restores can prove they added no 3D view.
            /// </summary>
            void OpenDefault3D(UIApplication app)
            {
                var uidoc = app.ActiveUIDocument;
                var document = uidoc.Document;
                Say(string.Format("model \"{0}\" workshared={1} revit={2}", document.Title, document.IsWorkshared,
                    app.Application.VersionNumber));
                Default3D = RevitViewpointHost.FindViewByName(document, app.Application.Username);
                if (Default3D == null)
                {
                    using (var t = new Transaction(document, "self-test: default 3D"))
                    {
                        t.Start();
                        Default3D = RevitViewpointHost.CreateDefaultView(document, app.Application.Username);
                        t.Commit();
                    }
                }
                if (Default3D.IsPerspective)
                    WithModel(document, Default3D, view => view.ToggleToIsometric());
                // Inside this class, Dir resolves to the vector helper below, not the outer folder
                // field. This vector normalizes to about (-0.651, 0.651, -0.391).
                Forward = Dir(-1, 1, -0.6);           // view from the south-east: model front to us
                WithModel(document, Default3D, LookForwardWithoutBox);
                uidoc.ActiveView = Default3D;
                ViewCount = CountView3Ds(document);
                Check("default 3D view \"" + Default3D.Name + "\" active", uidoc.ActiveView.Id == Default3D.Id);
            }

            /// <summary>
            /// Keeps the eye where it is and turns only the look direction. The section box is
            /// switched off so viewpoint 1 is captured without one. It must run inside a
            /// transaction, which WithModel supplies.
            /// </summary>
            void LookForwardWithoutBox(View3D view)
            {
                view.SetOrientation(Orientation(view, Forward));
                view.IsSectionBoxActive = false;
            }

            /// <summary>
            /// A successful capture must report viewpoint 1's direction as an orthographic camera
            /// and carry a picture over 1000 bytes, which is saved as shot-1.png. V1 keeps only the
            /// camera and lists no elements.
            /// </summary>
            void SaveViewpoint1(UIApplication app)
            {
                CaptureResult first = RevitViewpointHost.CaptureView(app);
                Check("capture: no error", first.Error == null);
                Check("capture: camera matches the view",
                    first.Camera != null && Same(first.Camera.Forward, Forward) && first.Camera.IsPerspective == false);
                CheckShot(first, "shot-1.png");
                V1 = new Viewpoint { Id = "test-1", Name = "test 1", Camera = first.Camera };
            }

            /// <summary>
            /// Changes the default view so that restoring V1 has a visible difference to undo.
            /// </summary>
            void TurnAway(UIApplication app)
            {
                Elsewhere = Dir(1, 1, -0.3);                 // look the other way
                WithModel(app.ActiveUIDocument.Document, Default3D, view => SetForward(view, Elsewhere));
                Check("view now looks elsewhere", Same(Forward_(Default3D), Elsewhere));
            }

            /// <summary>
            /// A null note is taken as success, and any text is put into the check line. Restoring
            /// while the same 3D view is active must reuse that view and leave the 3D view count
            /// unchanged.
            /// </summary>
            void GoToV1(UIApplication app)
            {
                var document = app.ActiveUIDocument.Document;
                var note = Host.ApplyViewpoint(app, V1);
                Check("restore: no error (" + note + ")", note == null);
                Check("restore: same active view, no new view",
                    app.ActiveUIDocument.ActiveView.Id == Default3D.Id && CountView3Ds(document) == ViewCount);
                Check("restore: camera back to viewpoint 1", Same(Forward_(Default3D), Forward));
                Check("restore: Back is offered", Host.CanGoBack);
            }

            /// <summary>
            /// After one Back the camera looks the turned-away way again. CanGoBack must then be
            /// false, so the history tested holds a single step.
            /// </summary>
            void GoBack(UIApplication app)
            {
                var note = Host.GoBackToPreviousView(app);
                Check("back: no error (" + note + ")", note == null);
                Check("back: camera of before (turned away)", Same(Forward_(Default3D), Elsewhere));
                Check("back: only once", !Host.CanGoBack);
            }

            /// <summary>
            /// Takes the first non-template floor plan in collector order. With none, the check
            /// fails and the next step restores from whatever view is active.
            /// </summary>
            void OpenPlan(UIApplication app)
            {
                var plan = new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .FirstOrDefault(p => !p.IsTemplate && p.ViewType == ViewType.FloorPlan);
                Check("a floor plan exists", plan != null);
                if (plan != null) app.ActiveUIDocument.ActiveView = plan;
            }

            /// <summary>
            /// Restoring a 3D viewpoint while a plan is active must switch back to the same default
            /// 3D view rather than making a new one.
            /// </summary>
            void GoToV1FromPlan(UIApplication app)
            {
                var document = app.ActiveUIDocument.Document;
                var note = Host.ApplyViewpoint(app, V1);
                Check("restore from plan: no error (" + note + ")", note == null);
                Check("restore from plan: default 3D view opened, no new view",
                    app.ActiveUIDocument.ActiveView.Id == Default3D.Id && CountView3Ds(document) == ViewCount);
                Check("restore from plan: camera of viewpoint 1", Same(Forward_(Default3D), Forward));
            }

            // ---- Camera ------------------------------------------------------

            void MakeCamera(UIApplication app)
            {
                // Switching the section box on briefly lets the code read the box's center and
                // diagonal. It is switched off again before the camera is made.
                var uidoc = app.ActiveUIDocument;
                var document = uidoc.Document;
                View3D camera = null;
                CameraDir = Dir(0.3, 1, -0.2);
                WithModel(document, Default3D, view => { view.IsSectionBoxActive = true; });
                var box = Default3D.GetSectionBox();
                var center = box.Transform.OfPoint((box.Min + box.Max) / 2);
                var size = (box.Max - box.Min).GetLength();
                WithModel(document, Default3D, view => { view.IsSectionBoxActive = false; });
                // The eye sits 0.6 box diagonals back from the center, against CameraDir. With a
                // 100 ft diagonal it is 60 ft away, looking at the center.
                using (var t = new Transaction(document, "self-test: camera"))
                {
                    t.Start();
                    var family = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .First(f => f.ViewFamily == ViewFamily.ThreeDimensional);
                    camera = View3D.CreatePerspective(document, family.Id);
                    // Revit view names must be unique within a model, so the local time of day is
                    // appended.
                    camera.Name = "LorreNia self-test camera " + DateTime.Now.ToString("HHmmss");
                    camera.SetOrientation(new ViewOrientation3D(center - CameraDir * size * 0.6, Up(CameraDir), CameraDir));
                    // Setting the far clip parameter to 0 turns far clipping off. The
                    // null-conditional skips this when the parameter is absent.
                    camera.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR)?.Set(0);
                    t.Commit();
                }
                Say(string.Format("camera eye={0} model size={1:0.0} ft", center - CameraDir * size * 0.6, size));
                uidoc.ActiveView = camera;
                Check("camera view active", uidoc.ActiveView.Id == camera.Id && camera.IsPerspective);
            }

            /// <summary>
            /// Records the camera viewpoint from the perspective view, then returns to the default
            /// 3D view so GoCamera starts from an orthographic view.
            /// </summary>
            void CaptureCamera(UIApplication app)
            {
                CaptureResult shot = RevitViewpointHost.CaptureView(app);
                Check("camera capture: perspective", shot.Error == null && shot.Camera.IsPerspective && Same(shot.Camera.Forward, CameraDir));
                CheckShot(shot, "shot-camera.png");
                CameraV = new Viewpoint { Id = "test-cam", Name = "camera", Camera = shot.Camera };
                app.ActiveUIDocument.ActiveView = Default3D;          // back to plain 3D
            }

            /// <summary>
            /// The view count is taken here rather than from ViewCount, because MakeCamera has
            /// added a camera view since then. Restoring must turn the default 3D view itself
            /// perspective instead of opening the camera view.
            /// </summary>
            void GoCamera(UIApplication app)
            {
                var document = app.ActiveUIDocument.Document;
                int before = CountView3Ds(document);
                var note = Host.ApplyViewpoint(app, CameraV);
                Check("camera restore: no error (" + note + ")", note == null);
                Check("camera restore: the 3D view became perspective, no new view",
                    Default3D.IsPerspective && app.ActiveUIDocument.ActiveView.Id == Default3D.Id && CountView3Ds(document) == before);
                Check("camera restore: camera direction", Same(Forward_(Default3D), CameraDir));
            }

            /// <summary>
            /// Back from the camera must undo the perspective switch and bring back viewpoint 1's
            /// direction.
            /// </summary>
            void GoBackFromCamera(UIApplication app)
            {
                var note = Host.GoBackToPreviousView(app);
                Check("back from camera: no error (" + note + ")", note == null);
                Check("back from camera: 3D again with viewpoint 1's camera", !Default3D.IsPerspective && Same(Forward_(Default3D), Forward));
            }

            // ---- Section box -------------------------------------------------

            void CaptureWithBox(UIApplication app)
            {
                var uidoc = app.ActiveUIDocument;
                var document = uidoc.Document;
                WithModel(document, Default3D, view => view.IsSectionBoxActive = true);
                var box = Default3D.GetSectionBox();
                // Builds a box half the size on each axis around the same center, in the same
                // transform. Min (0,0,0) and Max (40,20,10) give (10,5,2.5) to (30,15,7.5).
                var smaller = new BoundingBoxXYZ
                {
                    Transform = box.Transform,
                    Min = box.Min + (box.Max - box.Min) * 0.25,
                    Max = box.Max - (box.Max - box.Min) * 0.25
                };
                WithModel(document, Default3D, view => view.SetSectionBox(smaller));
                CaptureResult shot = RevitViewpointHost.CaptureView(app);
                Check("section capture: box recorded",
                    shot.Error == null && shot.Camera.SectionBoxActive && shot.Camera.SectionBox != null);
                BoxV = new Viewpoint { Id = "test-box", Name = "box", Camera = shot.Camera };
                WithModel(document, Default3D, view => view.IsSectionBoxActive = false);     // unboxed by hand
            }

            /// <summary>
            /// Compares only the diagonal lengths of the restored box and the box stored in BoxV,
            /// to within 0.01 ft; position and rotation are not compared. Applying V1 afterwards
            /// checks that a viewpoint saved without a box switches the box off.
            /// </summary>
            void GoBox(UIApplication app)
            {
                var note = Host.ApplyViewpoint(app, BoxV);
                Check("section restore: no error (" + note + ")", note == null);
                var box = Default3D.IsSectionBoxActive ? Default3D.GetSectionBox() : null;
                // The stored box's diagonal is computed from its coordinates with Sq.
                var got = BoxV.Camera.SectionBox;
                Check("section restore: box back on, same size",
                    box != null
                        && Math.Abs((box.Max - box.Min).GetLength()
                            - Math.Sqrt(Sq(got.Max.X - got.Min.X) + Sq(got.Max.Y - got.Min.Y) + Sq(got.Max.Z - got.Min.Z))) < 0.01);
                note = Host.ApplyViewpoint(app, V1);                      // back to plain 3D afterwards
                Check("viewpoint without a box turns the box off", note == null && !Default3D.IsSectionBoxActive);
            }

            #endregion

            #region Window

            /// <summary>Opens the real Viewpoints window on an empty test folder.</summary>
            void OpenWindow(UIApplication app)
            {
                // A fixed key and a boards folder under the output folder point the window's store
                // at test-only files.
                var mc = new ModelContext { Key = "selftest", Name = "self-test",
                    BoardsFolder = Path.Combine(OutDir, "boards") };
                Window = ViewpointWindow.ShowSingle(app.MainWindowHandle, mc, Host);
                Check("window open", Window != null && Window.IsVisible);
                // -1 marks a missing window or store, so the next check fails rather than
                // throwing.
                WindowRows = Window?.Store?.Entries.Count ?? -1;
                Check("window: empty test folder", WindowRows == 0);
            }

            /// <summary>
            /// Presses the real button. Its effect is checked by the next step after the 1.5 second
            /// pause.
            /// </summary>
            void WindowSave(UIApplication app)
            {
                ClickButton("SaveButton");
            }

            /// <summary>
            /// Expects exactly one entry whose camera looks along Forward and whose picture is over
            /// 1000 bytes. The picture is also copied to shot-window.png.
            /// </summary>
            void WindowCheck(UIApplication app)
            {
                var entry = Window?.Store?.Entries.FirstOrDefault();
                Check("window: one viewpoint saved", Window?.Store?.Entries.Count == 1);
                Check("window: shown again after the picture", Window != null && Window.IsVisible);
                Check("window: camera = the 3D view", entry?.Data.Camera != null && Same(entry.Data.Camera.Forward, Forward));
                Check("window: picture file", entry != null && File.Exists(entry.ShotPath) && new FileInfo(entry.ShotPath).Length > 1000);
                if (entry != null && File.Exists(entry.ShotPath))
                    File.Copy(entry.ShotPath, Path.Combine(OutDir, "shot-window.png"), overwrite: true);
                // Turn the view again so "Go to view" has something to put back
                WithModel(app.ActiveUIDocument.Document, Default3D, view => SetForward(view, Elsewhere));
            }

            void WindowGo(UIApplication app)
            {
                ClickButton("GoButton");
            }

            /// <summary>
            /// Go to view must bring back Forward in the default 3D view, and it must enable the
            /// window's Back button.
            /// </summary>
            void WindowGoCheck(UIApplication app)
            {
                Check("window Go to view: camera back", Same(Forward_(Default3D), Forward)
                    && app.ActiveUIDocument.ActiveView.Id == Default3D.Id);
                var back = (Window?.FindName("BackButton") as System.Windows.Controls.Button);
                Check("window: Back offered", back != null && back.IsEnabled);
            }

            #endregion

            #region Table

            /// <summary>Picks a model element and switches the window to the Table tab.</summary>
            void PickElement(UIApplication app)
            {
                var uidoc = app.ActiveUIDocument;
                var document = uidoc.Document;
                // Takes model elements owned by or visible in the default 3D view that have a
                // bounding box, with those on a level first. OrderByDescending is stable, so ties
                // keep collector order.
                var element = new FilteredElementCollector(document, Default3D.Id).WhereElementIsNotElementType()
                    .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model
                        && e.get_BoundingBox(null) != null).OrderByDescending(e => e.LevelId != ElementId.InvalidElementId ? 1 : 0).FirstOrDefault();
                PickedElement = element;
                Check("a model element to pick", element != null);
                if (element == null) return;
                Say(string.Format("picked {0} {1} \"{2}\"", element.Id, element.Category.Name, element.Name));
                uidoc.Selection.SetElementIds(new[] { element.Id });
                // Reads the selection back through the host and compares its id, category and
                // unique id with the element itself.
                var picked = RevitViewpointHost.ReadSelectionInfo(uidoc, null);
                var e0 = picked.Elements.FirstOrDefault();
                Check("selection read: id, category, type",
                    e0 != null && e0.Id == element.Id.ToString() && e0.Category == element.Category.Name
                        && e0.UniqueId == element.UniqueId);
                Say("selection: level=\"" + picked.Level + "\" location=\"" + picked.Location
                    + "\" family=\"" + e0?.Family + "\" type=\"" + e0?.Type + "\"");
                Check("selection read: a level", !string.IsNullOrEmpty(picked.Level));
                int grids = new FilteredElementCollector(document).OfClass(typeof(Grid)).GetElementCount();
                // When the model has grids, the location text must start with "Grid ". A model
                // without grids passes.
                Check("selection read: grids (" + grids + " in the model)",
                    grids == 0 || (picked.Location ?? "").StartsWith("Grid "));
                Window.ShowTab("Table");
                RowsBefore = Window.Rows.Count;
            }

            void WindowAddRow(UIApplication app)
            {
                ClickButton("AddRowButton");
            }

            /// <summary>
            /// The newest row is the one with the highest number, and it must hold a view plus
            /// exactly the picked element. Content and Status are given values before the export in
            /// Finish.
            /// </summary>
            void CheckRow(UIApplication app)
            {
                var row = Window.Rows.OrderByDescending(r => r.Number).FirstOrDefault();
                Check("table: one more row", Window.Rows.Count == RowsBefore + 1);
                Check("table: row has the view and the element", row != null && row.HasView
                    && row.Entry.Data.Elements.Count == 1 && row.Entry.Data.Elements[0].UniqueId == PickedElement?.UniqueId);
                Check("table: level / location filled", row != null && !string.IsNullOrEmpty(row.LocationText));
                Say(string.Format("row #{0}: \"{1}\" type=\"{2}\"", row?.Number, row?.LocationText, row?.ElementType));
                if (row == null) return;
                row.Content = "Self-test row";
                row.Status = "In progress";
                // Leave Revit with nothing selected, then let the row select its elements
                app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());
                // The callback maps null to an empty string, so Finish reads an empty PickError as
                // success.
                Host.SelectElements(row.Entry.Data.Elements.Select(e => e.UniqueId).ToList(), s => PickError = s ?? "");
            }

            /// <summary>
            /// Skipped, without failing, when LORRENIA_SELFTEST_SERVER is blank. Otherwise it
            /// creates a project and opens two local stores joined to it through separate mirrors
            /// with ids a and b. It then checks that a row, a status change, the picked element, a
            /// picture and a presence flag each reach the other copy within Wait's ten seconds.
            /// </summary>
            void SyncServer(UIApplication app)
            {
                var server = Environment.GetEnvironmentVariable("LORRENIA_SELFTEST_SERVER");
                if (string.IsNullOrWhiteSpace(server)) { Say("(no LORRENIA_SELFTEST_SERVER: sync not tried)"); return; }
                string project = null, join = null;
                // Task.Run keeps the async call off the Revit thread's synchronization context, so
                // blocking on Result waits for it without its continuations needing this thread.
                var creating = Task.Run(() => SyncClient.CreateProjectAsync(server, "Revit self-test")).Result;
                project = creating.Item1;
                join = creating.Item2;
                // The second value is shown in the line when no project came back.
                Check("server: project made (" + (project ?? join) + ")", project != null);
                if (project == null) return;
                var folderA = new ViewpointStore(Path.Combine(OutDir, "sync-A.boards"));
                var folderB = new ViewpointStore(Path.Combine(OutDir, "sync-B.boards"));
                using (var mirrorA = new ServerMirror(folderA, server, project, "a", "A"))
                using (var mirrorB = new ServerMirror(folderB, server, project, "b", "B"))
                {
                    Check("server: both connected", Wait(() => mirrorA.CaughtUp && mirrorB.CaughtUp));
                    // A writes a row that carries the picked element
                    var stamp = DateTime.UtcNow;
                    var made = folderA.Create(new Viewpoint
                    {
                        Name = "From Revit", Author = "A", AuthorId = "a", CreatedUtc = DateTime.UtcNow,
                        Number = 1, Status = "Open",
                        Elements = { new ElementInfo { Id = PickedElement?.Id.ToString(), UniqueId = PickedElement?.UniqueId,
                                                       Category = PickedElement?.Category?.Name } }
                    }, null);
                    // Scan runs on every poll so B's store sees files its mirror has written since
                    // the last poll.
                    Check("server: row reaches the other copy", Wait(() => { folderB.Scan(); return folderB.Get(made.Id) != null; }));
                    Say(string.Format("server: row arrived after {0:0} ms", (DateTime.UtcNow - stamp).TotalMilliseconds));
                    folderB.Update(folderB.Get(made.Id), v => v.Status = "Resolved", "B");
                    Check("server: change comes back", Wait(() => { folderA.Scan(); return folderA.Get(made.Id)?.Data.Status == "Resolved"; }));
                    Check("server: element kept", folderB.Get(made.Id)?.Data.Elements.FirstOrDefault()?.UniqueId == PickedElement?.UniqueId);
                    // A writes a viewpoint with its picture; the picture must turn up in B's copy
                    var shotPath = Path.Combine(OutDir, "shot-1.png");
                    // The picture part runs only when SaveViewpoint1 wrote shot-1.png. Equal byte
                    // length is taken as a complete copy.
                    var shotBytes = File.Exists(shotPath) ? File.ReadAllBytes(shotPath) : null;
                    if (shotBytes != null)
                    {
                        var pictured = folderA.Create(new Viewpoint
                        {
                            Name = "With picture", Author = "A", AuthorId = "a", CreatedUtc = DateTime.UtcNow, Number = 2
                        }, shotBytes);
                        var there = Path.Combine(folderB.Root, pictured.Id, "shot.png");
                        Check("server: the view picture reaches the other copy",
                            Wait(() => File.Exists(there) && new FileInfo(there).Length == shotBytes.Length));
                        Say(string.Format("server: picture {0} bytes", shotBytes.Length));
                    }
                    // Marks A as editing the first row, and B must then list A among the others
                    // with Editing set.
                    TeamPresence.Write(folderA.Root, "A", made.Id, true);
                    Check("server: presence reaches the other copy",
                        Wait(() => TeamPresence.Others(folderB.Root).Any(p => p.Name == "A" && p.Editing)));
                }
            }

            /// <summary>
            /// Polls every 30 ms for up to 10 seconds, blocking the calling thread. It then
            /// evaluates the condition once more, so the result reflects the final state.
            /// </summary>
            static bool Wait(Func<bool> until)
            {
                var end = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < end && until() == false) System.Threading.Thread.Sleep(30);
                return until();
            }

            /// <summary>
            /// Runs at least 1.5 seconds after CheckRow's Select request. It passes only if the
            /// callback reported no problem and Revit's selection now contains the picked element.
            /// The Excel file must exceed 5000 bytes.
            /// </summary>
            void Finish(UIApplication app)
            {
                Check("table: Select picked the element in Revit (" + PickError + ")",
                    PickError == "" && app.ActiveUIDocument.Selection.GetElementIds().Contains(PickedElement?.Id));
                var path = Path.Combine(OutDir, "issues.xlsx");
                Window.ExportExcel(path, Window.Rows.OrderBy(r => r.Number).ToList());
                Check("table: Excel file written", File.Exists(path) && new FileInfo(path).Length > 5000);
                Window.ShowTab("List");
                Window.Close();
            }

            #endregion

            #region Plumbing

            /// <summary>
            /// Finds a named button in the Viewpoints window and raises its Click routed event the
            /// way a user press would. A missing or disabled button is recorded as a failure, but
            /// the event is still raised on a disabled one.
            /// </summary>
            void ClickButton(string name)
            {
                var button = Window?.FindName(name) as System.Windows.Controls.Button;
                Check(name + " found and enabled", button != null && button.IsEnabled);
                button?.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }

            /// <summary>
            /// A picture of 1000 bytes or less fails the check but is still written.
            /// </summary>
            void CheckShot(CaptureResult result, string name)
            {
                Check(name + ": picture taken", result.Shot != null && result.Shot.Length > 1000);
                if (result.Shot == null) return;
                File.WriteAllBytes(Path.Combine(OutDir, name), result.Shot);
            }

            /// <summary>
            /// Each change gets its own transaction, committed at once. If the change throws,
            /// disposing the started transaction rolls it back.
            /// </summary>
            static void WithModel(Document document, View3D view, Action<View3D> change)
            {
                using (var t = new Transaction(document, "self-test"))
                {
                    t.Start();
                    change(view);
                    t.Commit();
                }
            }

            /// <summary>
            /// Counts non-template 3D views. Restores compare this before and after to prove no
            /// view was added.
            /// </summary>
            static int CountView3Ds(Document document)
            {
                return new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().Count(v => !v.IsTemplate);
            }

            /// <summary>The direction the view looks in.</summary>
            static XYZ Forward_(View3D view) { return view.GetOrientation().ForwardDirection; }

            /// <summary>Sets the direction the camera looks in, keeping its place.</summary>
            static void SetForward(View3D view, XYZ forward)
            {
                view.SetOrientation(Orientation(view, forward));
            }

            /// <summary>
            /// Keeps the eye position and builds an up vector perpendicular to forward, tilted
            /// towards +Z. For forward (0,1,0): forward × Z is (1,0,0), forward × that is (0,0,-1),
            /// and negating gives (0,0,1). A vertical forward makes the cross product zero, so
            /// forward must not point straight up or down.
            /// </summary>
            static ViewOrientation3D Orientation(View3D view, XYZ forward)
            {
                var orientation = view.GetOrientation();
                var up = forward.CrossProduct(forward.CrossProduct(XYZ.BasisZ)).Negate().Normalize();
                return new ViewOrientation3D(orientation.EyePosition, up, forward);
            }

            static XYZ Dir(double x, double y, double z) { return new XYZ(x, y, z).Normalize(); }
            /// <summary>
            /// Same up-vector rule as Orientation, used for a camera built from scratch.
            /// </summary>
            static XYZ Up(XYZ forward) { return forward.CrossProduct(forward.CrossProduct(XYZ.BasisZ)).Negate().Normalize(); }

            /// <summary>
            /// Two directions count as equal when their unit dot product exceeds 0.99999, at most
            /// about a quarter of a degree apart. A null on either side counts as unequal.
            /// </summary>
            static bool Same(XYZ a, XYZ b) { return a != null && b != null && a.Normalize().DotProduct(b.Normalize()) > 0.99999; }
            /// <summary>
            /// Lets a captured camera vector, which is not an XYZ, be compared with a Revit
            /// direction.
            /// </summary>
            static bool Same(Vec a, XYZ b) { return a != null && Same(new XYZ(a.X, a.Y, a.Z), b); }
            static double Sq(double v) { return v * v; }

            /// <summary>
            /// Prefixes ok or FAIL and counts failures. The report gets the line either way.
            /// </summary>
            void Check(string what, bool ok)
            {
                if (!ok) Failures++;
                Say((ok ? "ok    " : "FAIL  ") + what);
            }
            /// <summary>
            /// Logs each line and rewrites the whole report file, so the file stays complete up to
            /// the last step written. Write errors are ignored.
            /// </summary>
            void Say(string line)
            {
                Report.AppendLine(line);
                Ui.Write("selftest: " + line);
                try { File.WriteAllText(Path.Combine(OutDir, "revit-selftest.txt"), Report.ToString()); } catch { }
            }

            #endregion
        }
    }
}
