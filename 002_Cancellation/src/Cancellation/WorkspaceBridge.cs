/*
 * Connects the running Revit session to a separate Workspace process over a named pipe and keeps
 * the two in step. OpenWorkspace attaches the Idling and DocumentChanged handlers once, starts a
 * pipe server named from Revit's process id and launches the executable with that name. The pipe
 * callbacks only queue messages and raise an external event, whose handler drains the queue in
 * Revit's API context through HandleMessage. On "connected", LinkDocument records the followed
 * project and queues its model elements, which OnIdling meshes in time-limited slices. After that,
 * each idle call resends changed elements, the camera and the selection, but only for the project
 * whose path|title key matches linkedKey.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using RevitBoard.Checks;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Workspace;

namespace Cancellation
{
    /// <summary>
    /// All state is static, so the session holds at most one Workspace link at a time.
    /// </summary>
    internal static class WorkspaceBridge
    {
        /// <summary>
        /// Replaced on every StartServer; the previous server is disposed first.
        /// </summary>
        private static NamedPipeServerStream pipeServer;
        /// <summary>
        /// Filled on the pipe's callback threads and emptied only by WorkspaceEventHandler.Execute
        /// in Revit's API context, hence a concurrent queue.
        /// </summary>
        private static readonly ConcurrentQueue<WsMessage> inbox = new ConcurrentQueue<WsMessage>();
        /// <summary>
        /// Null until a connection is accepted and again after "gone"; Connected reads it.
        /// </summary>
        private static WsChannel channel;
        private static Process workspaceProcess;
        /// <summary>
        /// Created on the first OpenWorkspace and reused for every later raise.
        /// </summary>
        private static Autodesk.Revit.UI.ExternalEvent externalEvent;
        /// <summary>
        /// Keeps the Idling and DocumentChanged handlers from being attached twice; they are never
        /// detached here.
        /// </summary>
        private static bool handlersAttached;

        // the open project: its mesh, the frames and the titles being followed
        private static string linkedKey;      // path|title of the project, to recognize it
        /// <summary>
        /// Used only in the status text that tells the user which model to go back to.
        /// </summary>
        private static string linkedTitle;    // the title of the project
        /// <summary>
        /// Temp path plus the process id, emptied and recreated by each LinkDocument.
        /// </summary>
        private static string tempFolder;      // the temporary folder belongs to this very process
        /// <summary>
        /// Never reset, so file names stay unique for the whole session, across relinks too.
        /// </summary>
        private static int fileCounter;
        const double MetresPerFoot = 0.3048;        // feet to metres
        /// <summary>
        /// In Revit feet; subtracted before the metre conversion. A point at (100, 0, 0) ft with
        /// origin (90, 0, 0) ft reaches the Workspace as (3.048, 0, 0) m.
        /// </summary>
        static XYZ origin = XYZ.Zero;            // the centre of the model, sent as the Workspace's origin
        // the changes waiting for the next idle call; the change handler only adds here
        private static readonly HashSet<ElementId> changedIds = new HashSet<ElementId>();

        // the model being sent in parts
        private static List<ElementId> pendingIds;
        /// <summary>
        /// Index of the next element in pendingIds to mesh.
        /// </summary>
        private static int sendIndex;
        /// <summary>
        /// True until the first part of a model send has gone out, then false.
        /// </summary>
        private static bool firstPart;
        /// <summary>
        /// Collects the meshes of the current model send across idle calls.
        /// </summary>
        private static ElementMeshBuilder meshBuilder;

        static bool Connected { get { return channel != null && channel.Connected; } }
        // ========== START ==========

        public static string OpenWorkspace(Autodesk.Revit.UI.UIApplication app)
        {
            var document = app.ActiveUIDocument?.Document;
            // Family documents are refused as well as a missing document.
            if (document == null || document.IsFamilyDocument) return "Open a project model first.";

            if (externalEvent == null) externalEvent = Autodesk.Revit.UI.ExternalEvent.Create(new WorkspaceEventHandler());
            // The handlers work for any project; each of them filters by linkedKey itself.
            if (!handlersAttached) { app.Idling += OnIdling; app.Application.DocumentChanged += OnDocumentChanged; handlersAttached = true; }

            if (Connected)
            {
                // already there: just bring it forward and send the active project if it changed
                Send(new WsMessage { Type = "focus" });
                // Relinking resends hello, the frames and the whole model for the newly active
                // project.
                if (KeyOf(document) != linkedKey) LinkDocument(document);
                return null;
            }

            // The executable is looked up in a Workspace folder next to the add-in's own assembly.
            var exePath = Path.Combine(Path.GetDirectoryName(typeof(WorkspaceBridge).Assembly.Location), "Workspace", "LorreNia Workspace.exe");
            if (!File.Exists(exePath)) return "TormeTia Workspace is not installed beside the add-in: " + exePath;

            // The server is created before the process starts, so the pipe already exists when the
            // Workspace connects; it also sets linkedKey, so the handlers already filter by
            // project.
            StartServer(document);
            try
            {
                // The pipe name is built from the same process id as in StartServer, and that id
                // is passed on as well.
                workspaceProcess = Process.Start(new ProcessStartInfo(exePath, $"--pipe \"{WsChannel.PipeName(Process.GetCurrentProcess().Id)}\" --revit {Process.GetCurrentProcess().Id}") { UseShellExecute = false });
                Log.Write("workspace: started " + exePath);
            }
            catch (Exception ex) { return "TormeTia Workspace could not start: " + ex.Message; }
            // Null means success; any other return value is a message for the user.
            return null;
        }
        private static void StartServer(Document document)
        {
            // The old server must go first: with one allowed instance, a second server under the
            // same name could not be created.
            try { pipeServer?.Dispose(); } catch { }
            // Asynchronous is needed for BeginWaitForConnection below.
            pipeServer = new NamedPipeServerStream(WsChannel.PipeName(Process.GetCurrentProcess().Id), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The local copy lets the callback end the wait on the server that began it, even if
            // pipeServer has been replaced by then.
            var pipe = pipeServer;
            linkedKey = KeyOf(document);
            pipe.BeginWaitForConnection(result => OnConnectionAccepted(pipe, result), null);
        }
        // the Workspace's messages are queued here and handled by the external event in Revit's own context
        private static void OnConnectionAccepted(NamedPipeServerStream pipe, IAsyncResult result)
        {
            try
            {
                // Throws if this server was disposed meanwhile; the catch logs it and no channel
                // is made.
                pipe.EndWaitForConnection(result);
                channel = new WsChannel(pipe);
                // Both callbacks run off Revit's thread, so they only queue and raise; the second
                // turns a closed connection into a "gone" message.
                channel.Listen(message => { inbox.Enqueue(message); externalEvent?.Raise(); }, () => { inbox.Enqueue(new WsMessage { Type = "gone" }); externalEvent?.Raise(); });
                // Queued rather than handled here, so that LinkDocument runs in Revit's API
                // context.
                inbox.Enqueue(new WsMessage { Type = "connected" });
                externalEvent?.Raise();
            }
            catch (Exception ex) { Log.Write("workspace: connection: " + ex.Message); }
        }
        private static void Send(WsMessage message)
        {
            // Does nothing when not connected, and failures are only logged, so the idle and
            // change handlers carry on.
            try { if (Connected) channel.Send(message); }
            catch (Exception ex) { Log.Write("workspace: not sent: " + ex.Message); }
        }
        // ========== THE MODEL ==========
        // the whole project goes out in parts, so a big model runs no risk of one giant message; the meshing itself happens in Revit's idle time

        private static void LinkDocument(Document document)
        {
            linkedKey = KeyOf(document);
            linkedTitle = document.Title;
            var watch = Stopwatch.StartNew();
            // Computed once per link; meshes, points and both camera directions are expressed
            // relative to it.
            origin = ElementMeshBuilder.ComputeCentroid(document);
            tempFolder = Path.Combine(Path.GetTempPath(), "LorreNiaWorkspace", Process.GetCurrentProcess().Id.ToString());
            // Earlier files of this process are removed; a failed delete is ignored and
            // CreateDirectory still ensures the folder.
            try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch { }
            Directory.CreateDirectory(tempFolder);

            var context = ModelContexts.Find(document);
            // The origin travels in metres, the unit of every coordinate the Workspace receives.
            Send(new WsMessage { Type = "hello", Model = context?.Name ?? document.Title, BoardsFolder = CloudFiles.BoardsFolder(context), User = BoardSettings.Load().EffectiveDisplayName, TempFolder = tempFolder, Origin = new[] { origin.X * MetresPerFoot, origin.Y * MetresPerFoot, origin.Z * MetresPerFoot } });
            Send(new WsMessage { Type = "frames", Frames = GetFrames(document) });

            // Only ids are kept; elements are looked up again while slicing, so one deleted
            // meanwhile yields null and is skipped.
            pendingIds = ElementMeshBuilder.GetModelElements(document).Select(element => element.Id).ToList();
            sendIndex = 0;
            firstPart = true;
            meshBuilder = new ElementMeshBuilder(document, origin);
            // Queued changes are dropped because the whole model is about to be sent again.
            changedIds.Clear();
            // Nulling the last keys makes the next idle call send the selection and camera afresh.
            lastSelection = null;
            lastCamera = null;
            // 304.8 is millimetres per foot.
            Log.Write($"workspace: \"{document.Title}\" linked, {pendingIds.Count} elements to send, origin ({origin.X * 304.8:0}, {origin.Y * 304.8:0}, {origin.Z * 304.8:0}) mm ({watch.ElapsedMilliseconds} ms)");
        }
        // the 360 frames of the project
        private static List<WsFrame> GetFrames(Document document)
        {
            return PanoFrameFactory.CollectPanoFrames(document).Select(frame => new WsFrame { Id = frame.Id, Name = frame.Name, Rotation = frame.Rotation, Ox = frame.Ox, Oy = frame.Oy, Oz = frame.Oz }).ToList();
        }     // ========== IDLING ==========

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (!Connected) return;
            try
            {
                // The Idling sender is the UIApplication.
                var uiDocument = (sender as Autodesk.Revit.UI.UIApplication)?.ActiveUIDocument;
                var document = uiDocument?.Document;
                if (document == null || KeyOf(document) != linkedKey) return;   // the Workspace belongs to one project; the others wait

                // SetRaiseWithoutDelay asks Revit for another idle call soon, so slicing goes on
                // without user input; returning early holds back changes, camera and selection
                // until the model is out, while changedIds keeps collecting.
                if (pendingIds != null) { SendModelSlice(document); e.SetRaiseWithoutDelay(); return; }   // again in the next idle call until the meshing is done
                if (changedIds.Count > 0) ResendChanged(document);
                FollowCamera(uiDocument);   // the camera is followed while a 3D view is active
                FollowSelection(uiDocument);   // the selection is followed while the Workspace is connected
            }
            catch (Exception ex) { Log.Write("workspace: idling: " + ex.Message); }
        }

        // at most 150 ms of meshing in one idle call; a full builder goes out as one part
        private static void SendModelSlice(Document document)
        {
            var watch = Stopwatch.StartNew();
            // The time is checked only between elements, so one slow element can overrun 150 ms;
            // 10,000 elements at about 1 ms each take some 67 idle calls.
            while (sendIndex < pendingIds.Count && watch.ElapsedMilliseconds < 150)
            {
                // The index moves on before AddElement, so an element that throws is skipped on
                // the next idle call instead of failing again.
                var element = document.GetElement(pendingIds[sendIndex++]);
                if (element != null) meshBuilder.AddElement(element);
                if (meshBuilder.Full) FlushMesh(false);
            }
            // The closing flush always runs, even with an empty builder, so the Workspace always
            // gets a part marked Last.
            if (sendIndex >= pendingIds.Count)
            {
                FlushMesh(true);
                Log.Write($"workspace: model sent: {pendingIds.Count} elements in {fileCounter} part(s)");
                // Null ends slicing; OnIdling then turns to changes, camera and selection.
                pendingIds = null;
            }
        }

        private static void FlushMesh(bool last)
        {
            // An empty builder is skipped for a middle part, but the last part is always sent.
            if (meshBuilder.Empty && !last) return;
            var message = meshBuilder.ExportMesh(Path.Combine(tempFolder, $"mesh-{++fileCounter}.bin"));
            message.First = firstPart;
            message.Last = last;
            firstPart = false;
            Send(message);
        }
        // ========== POINTS ==========
        // the point cloud is sent when the Workspace asks for it

        private static void SendPanorama(Document document, WsMessage message)
        {
            // A request without a point of three values or without a target file gets no reply at
            // all.
            if (document == null || message.At == null || message.At.Length < 3 || string.IsNullOrEmpty(message.File)) return;
            string error;
            string info = null;
            // Missing Forward and Up fall back to the X and Z axes; At is used as given.
            try { error = PanoramaRenderer.RenderPanorama(document, new XYZ(message.At[0], message.At[1], message.At[2]), message.Forward == null ? XYZ.BasisX : new XYZ(message.Forward[0], message.Forward[1], message.Forward[2]), message.Up == null ? XYZ.BasisZ : new XYZ(message.Up[0], message.Up[1], message.Up[2]), message.File, out info); }
            catch (Exception ex) { error = "The 360 picture could not be drawn: " + ex.Message; }
            Log.Write($"workspace: 360 picture of \"{message.Text}\": {(error ?? info)}");
            // The reply keeps the request's Id so the Workspace can pair them; on failure the
            // error text goes in place of the file.
            Send(error != null ? new WsMessage { Type = "pano", Id = message.Id, Text = error } : new WsMessage { Type = "pano", Id = message.Id, File = message.File, Text = $"360 picture of \"{message.Text}\" drawn from the point cloud ({info})." });
        }

        private static void SendPoints(Document document, double spacing, int maxPoints)
        {
            if (document == null) return;
            var watch = Stopwatch.StartNew();
            // Point clouds that CloudChecks treats as deviation maps are left out.
            var clouds = new FilteredElementCollector(document).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>().Where(cloud => !CloudChecks.IsDeviationMap(document, cloud)).ToList();
            if (clouds.Count == 0) { Send(new WsMessage { Type = "status", Text = "The model has no point cloud." }); return; }

            var coordinates = new List<double>();
            var colours = new List<int>();
            // 3,000,000 over 4 clouds gives 750,000 each; over 500 clouds the floor of 10,000
            // applies, 5,000,000 points in all.
            var perCloud = Math.Max(10000, maxPoints / clouds.Count);   // near enough to maxPoints points over all the clouds
            foreach (PointCloudInstance cloud in clouds)
            {
                var box = cloud.get_BoundingBox(null);
                // The spacing arrives in millimetres and is passed in feet: 20 mm becomes about
                // 0.0656.
                if (box != null) CloudChecks.ReadPointsInSlices(cloud, box.Min, box.Max, null, spacing / 304.8, perCloud, coordinates, colours);
            }
            var points = new List<float>(coordinates.Count);
            // The coordinates come as x, y, z triples in feet, shifted by the origin and turned
            // into metres as floats.
            for (int index = 0; index < coordinates.Count; index += 3)
            {
                points.Add((float)((coordinates[index] - origin.X) * MetresPerFoot));
                points.Add((float)((coordinates[index + 1] - origin.Y) * MetresPerFoot));
                points.Add((float)((coordinates[index + 2] - origin.Z) * MetresPerFoot));
            }
            var file = Path.Combine(tempFolder, $"points-{++fileCounter}.bin");
            WsFiles.WritePoints(file, points, colours);
            // PointCount uses the colour count, one colour per point.
            Send(new WsMessage { Type = "points", File = file, PointCount = colours.Count, Text = string.Join(", ", clouds.Select(cloud => cloud.Name)) });
            Log.Write($"workspace: {colours.Count} points of {clouds.Count} cloud(s) sent, every {spacing} mm ({watch.ElapsedMilliseconds} ms)");
        }

        // from the Workspace to Revit
        private static void HandleMessage(Autodesk.Revit.UI.UIApplication app, WsMessage message)
        {
            var uiDocument = app.ActiveUIDocument;
            var document = uiDocument?.Document;
            // every command is aimed at one project; the key says whether the active one is still the one being followed
            if ((message.Type == "select" || message.Type == "set-camera" || message.Type == "need-points" || message.Type == "frames" || message.Type == "need-pano") && (document == null || KeyOf(document) != linkedKey)) { Send(new WsMessage { Type = "status", Text = "Revit shows another model now: go back to \"" + linkedTitle + "\" in Revit (or press 360 View in the other model to show it here)." }); Log.Write("workspace: " + message.Type + " not done: the active model is not \"" + linkedTitle + "\""); return; }
            switch (message.Type)
            {
                // Links whatever project is active when the connection arrives.
                case "connected": Log.Write("workspace: connected"); if (document != null) LinkDocument(document); break;
                // Clearing the last keys makes the next idle call resend the selection and camera.
                case "ready": lastSelection = null; lastCamera = null; break;
                // Dropping pendingIds stops any model send in progress, and with channel null
                // Connected turns false, so the idle and change handlers stop.
                case "gone": Log.Write("workspace: closed"); try { channel?.Dispose(); } catch { } channel = null; pendingIds = null; break;
                case "select":   // the 360 point opening its Element
                    if (uiDocument == null) break;
                    // Ids that no longer resolve to an element are dropped before selecting.
                    var ids = (message.Ids ?? new long[0]).Select(id => ElementIdExtensions.ToElementId(id)).Where(id => document.GetElement(id) != null).ToList();
                    uiDocument.Selection.SetElementIds(ids);
                    // Stored in the same form FollowSelection builds, so the selection set from
                    // the Workspace is not echoed back to it.
                    lastSelection = string.Join(",", ids.Select(id => ElementIdExtensions.ToLong(id)).OrderBy(id => id));
                    // A failure to show the elements is ignored; the selection stays.
                    if (ids.Count > 0 && message.Text == "zoom") { try { uiDocument.ShowElements(ids); } catch { } }
                    break;
                case "set-camera": ApplyCamera(uiDocument, message); break;
                // Missing or non-positive values default to 20 mm spacing and 3,000,000 points.
                case "need-points": SendPoints(document, message.Spacing > 0 ? message.Spacing : 20, message.Count > 0 ? message.Count : 3000000); break;
                case "need-pano": SendPanorama(document, message); break;   // a 360 preview drawn from a point cloud Revit already has
                case "frames": if (document != null) Send(new WsMessage { Type = "frames", Frames = GetFrames(document) }); break;
            }
        }

        // put the Workspace's camera into the open project's 3D view

        private static void ApplyCamera(UIDocument uiDocument, WsMessage message)
        {
            if (uiDocument == null || message.Eye == null || message.Forward == null || message.Up == null) return;
            var document = uiDocument.Document;
            // the active 3D view; else the 3D view named after the Revit user
            var view = uiDocument.ActiveView as View3D
                ?? RevitViewpointHost.FindViewByName(document, document.Application.Username);
            if (view == null) { Send(new WsMessage { Type = "status", Text = "Open a 3D view in Revit to take the camera." }); return; }

            // the Workspace's length unit is the metre, Revit's own is the foot
            XYZ eye = new XYZ(message.Eye[0], message.Eye[1], message.Eye[2]) / MetresPerFoot + origin, forward = new XYZ(message.Forward[0], message.Forward[1], message.Forward[2]).Normalize(), up = new XYZ(message.Up[0], message.Up[1], message.Up[2]);
            up = (up - forward * up.DotProduct(forward)).Normalize();   // sent Up is not at exact right angles to forward
            // Changing a view's orientation changes the document, so it needs a transaction.
            using (var transaction = new Transaction(document, "LorreNia Workspace: camera"))
            {
                transaction.Start();
                // A view is only switched to perspective here, never back to isometric.
                if (message.Perspective && !view.IsPerspective && view.CanToggleBetweenPerspectiveAndIsometric()) view.ToggleToPerspective();   // perspective/isometric setting of the view itself
                view.SetOrientation(new ViewOrientation3D(eye, up, forward));
                transaction.Commit();
            }
            if (uiDocument.ActiveView.Id != view.Id) uiDocument.ActiveView = view;   // made active after the transaction
            Send(new WsMessage { Type = "status", Text = "Camera put into \"" + view.Name + "\"." });
        }
        // ========== SELECTION ==========

        static string lastSelection, lastCamera;
        private static void FollowSelection(UIDocument uiDocument)
        {
            // Sorting makes the same set in a different order give the same key.
            var ids = uiDocument.Selection.GetElementIds().Select(id => ElementIdExtensions.ToLong(id)).OrderBy(id => id).ToArray();
            var key = string.Join(",", ids);
            if (key == lastSelection) return;
            lastSelection = key;
            Send(new WsMessage { Type = "selection", Ids = ids });
        }
        // ========== THE MODEL CHANGES ==========

        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (!Connected) return;   // no-one waiting
            try
            {
                var document = e.GetDocument();
                // Also covers documents without a key, since KeyOf then returns null.
                if (KeyOf(document) != linkedKey) return;   // a change in another model (or family editor) is not sent
                // the new meshes are made in the next idle call
                foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
                {
                    var element = document.GetElement(id);
                    // Non-geometry elements are not queued; the meshing itself waits for the next
                    // idle call.
                    if (element != null && ElementMeshBuilder.IsGeometryCandidate(element)) changedIds.Add(id);
                }
                // Deleted elements can no longer be looked up, so their ids go out at once.
                var deleted = e.GetDeletedElementIds().Select(id => ElementIdExtensions.ToLong(id)).ToArray();
                if (deleted.Length > 0) Send(new WsMessage { Type = "delete", Ids = deleted });
            }
            catch (Exception ex) { Log.Write("workspace: change: " + ex.Message); }
        }


        // the elements that changed since the last idle call, sent again with their new mesh
        private static void ResendChanged(Document document)
        {
            // Copied, then cleared, so further changes collect for the next idle call.
            var ids = changedIds.ToList();
            changedIds.Clear();
            // Every queued id is removed in the Workspace, so an element that now fails the
            // geometry test simply disappears.
            Send(new WsMessage { Type = "delete", Ids = ids.Select(id => ElementIdExtensions.ToLong(id)).ToArray() });   // removed first, the new mesh right after
            // A builder separate from the slicing one; its part carries no First or Last marks.
            var builder = new ElementMeshBuilder(document, origin);
            foreach (var id in ids)
            {
                var element = document.GetElement(id);
                if (element == null || !ElementMeshBuilder.IsGeometryCandidate(element)) continue;
                builder.AddElement(element);
            }
            if (!builder.Empty) Send(builder.ExportMesh(Path.Combine(tempFolder, $"mesh-{++fileCounter}.bin")));
            Log.Write($"workspace: {ids.Count} changed element(s) sent again");
        }
        // ========== THE CAMERA ==========
        // the open project's own 3D View, every 150 ms at most

        static DateTime lastCameraTime;
        private static void FollowCamera(UIDocument uiDocument)
        {
            var view = uiDocument.ActiveView as View3D;
            // At most one camera message per 150 ms; the time is stamped only when a message goes
            // out.
            if (view == null || (DateTime.UtcNow - lastCameraTime).TotalMilliseconds < 150) return;
            var orientation = view.GetOrientation();
            var eye = (orientation.EyePosition - origin) * MetresPerFoot;
            // Rounding makes changes below a millimetre of eye movement or 0.0001 of direction
            // count as no change; Up is not part of the key.
            var key = $"{view.Id}|{eye.X:0.###},{eye.Y:0.###},{eye.Z:0.###}|{orientation.ForwardDirection.X:0.####},{orientation.ForwardDirection.Y:0.####},{orientation.ForwardDirection.Z:0.####}";
            if (key == lastCamera) return;
            lastCamera = key;
            lastCameraTime = DateTime.UtcNow;
            Send(new WsMessage { Type = "camera", Text = view.Name, Perspective = view.IsPerspective, Eye = new[] { eye.X, eye.Y, eye.Z }, Forward = new[] { orientation.ForwardDirection.X, orientation.ForwardDirection.Y, orientation.ForwardDirection.Z }, Up = new[] { orientation.UpDirection.X, orientation.UpDirection.Y, orientation.UpDirection.Z } });
        }

        private static string KeyOf(Document document)
        {
            // Two documents with the same path and title count as the same project; a null
            // document gives null.
            return document != null ? document.PathName + "|" + document.Title : null;
        }

        private sealed class WorkspaceEventHandler : Autodesk.Revit.UI.IExternalEventHandler
        {
            public string GetName()
            {
                return "LorreNia Workspace";
            }

            public void Execute(Autodesk.Revit.UI.UIApplication app)
            {
                WsMessage message;
                // Drains everything queued, so messages that arrive while a raise is pending are
                // still handled.
                while (inbox.TryDequeue(out message))
                {
                    // A failing message is logged and the rest of the queue is still handled.
                    try { HandleMessage(app, message); }
                    catch (Exception ex) { Log.Write("workspace: " + message.Type + ": " + ex.Message); }
                }
            }
        }
    }
}
