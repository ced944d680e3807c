/*
 * Sets up the Revit add-in and opens its tool windows. At startup it registers a point cloud
 * engine and hooks document opening, opened and sync events. Those hooks register each model's
 * board folder with CloudChecks and warn the user before a sync that would share their own check
 * clouds. View-activation and closing hooks need a UIApplication, so they are added lazily on the
 * first Open call, guarded by s_eventsHooked. Open then shows the requested tool window against
 * the active model's context.
 */
using System;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitBoard.Checks;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;
using Cancellation;

namespace RevitBoard.Addin
{
    public static class App
    {
        public static void Startup(UIControlledApplication application)
        {
            try
            {
                // A registration failure is only logged, and startup carries on, so the document
                // events below are hooked even without the engine.
                PointCloudEngineRegistry.RegisterPointCloudEngine("fcdev", new DeviationCloudEngine(), false);
            }
            catch (Exception ex)
            {
                Log.Write("point cloud engine not registered: " + ex.Message);
            }
            application.ControlledApplication.DocumentOpening += delegate(object s, DocumentOpeningEventArgs e)
            {
                SafeUi(delegate
                {
                    string path = e.PathName;
                    // The folder sits beside the model file, named after it: C:\Jobs\Tower.rvt
                    // gives C:\Jobs\Tower.boards. Empty or relative paths are skipped because
                    // there would be no directory to combine with.
                    if (!string.IsNullOrEmpty(path) && Path.IsPathRooted(path))
                    {
                        CloudChecks.RegisterFolder(
                            Path.Combine(Path.GetDirectoryName(path),
                                Path.GetFileNameWithoutExtension(path) + ".boards"));
                    }
                });
            };
            // Once the document exists, the folder comes from its model context, which can differ
            // from the path-based folder registered while opening.
            application.ControlledApplication.DocumentOpened += delegate(object s, DocumentOpenedEventArgs e)
            {
                SafeUi(delegate { EnsureModelFolder(e.Document); });
            };
            application.ControlledApplication.DocumentSynchronizingWithCentral += delegate(object s, DocumentSynchronizingWithCentralEventArgs e)
            {
                SafeUi(delegate
                {
                    // Lists the LorreNia clouds tied to the current user's display name. With
                    // none, the sync goes ahead with no dialog.
                    var strays = CloudChecks.ListLorreNiaCloudTypes(
                        e.Document, BoardSettings.Load().EffectiveDisplayName);
                    if (strays.Count == 0)
                    {
                        return;
                    }
                    // The dialog shows at most six names, with an ellipsis for the rest: 9 strays
                    // show six names and "...".
                    var dialog = new TaskDialog("TormeTia")
                    {
                        MainInstruction = System.String.Format(
                            "You still have {0} TormeTia check point cloud(s) in the model",
                            strays.Count),
                        MainContent = string.Join("\n", System.Linq.Enumerable.Take(strays, 6))
                            + (strays.Count > 6 ? "\n..." : "")
                            + "\n\nAfter Sync, everyone has them. People with TormeTia see the points "
                            + "(if they reach the model's board folder); people without TormeTia see "
                            + "an empty point cloud.",
                        CommonButtons = TaskDialogCommonButtons.None,
                    };
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Sync and keep them for the team");
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel the Sync",
                        "Then press Remove in the Deviation Map or Cloud Filter window, and Sync again.");
                    // Only CommandLink2 counts as cancelling; any other result is logged as kept
                    // and lets the sync continue.
                    var result = dialog.Show();
                    Log.Write(System.String.Format("sync: {0} LorreNia cloud(s) of mine: {1}", strays.Count,
                        result == TaskDialogResult.CommandLink2 ? "sync cancelled" : "kept"));
                    // If the event is not cancellable, the user's choice is logged but the sync
                    // still proceeds.
                    if (result == TaskDialogResult.CommandLink2 && e.Cancellable)
                    {
                        e.Cancel();
                    }
                });
            };
            SelfTestHarness.Register(application);
        }

        /// <summary>
        /// Set once on the first Open and never reset, so each handler below is added only once per
        /// session.
        /// </summary>
        private static bool s_eventsHooked;

        /// <summary>
        /// Startup only has a UIControlledApplication, so these hooks wait for a command's
        /// UIApplication. The flag is set before hooking, so a failure part-way is not retried.
        /// </summary>
        private static void EnsureEventsHooked(UIApplication app)
        {
            if (s_eventsHooked)
            {
                return;
            }
            s_eventsHooked = true;
            // The model already active when the first tool opens gets its folder registered here,
            // since no ViewActivated has fired for it yet.
            EnsureModelFolder(app.ActiveUIDocument?.Document);
            app.ViewActivated += delegate(object s, ViewActivatedEventArgs e)
            {
                SafeUi(delegate
                {
                    // Every tool window is retargeted at the newly active document's model, so
                    // open windows follow view switches between models.
                    var model = ModelContexts.For(e.Document);
                    EnsureModelFolder(e.Document);
                    BoardWindow.SetModelContext(model);
                    ViewpointWindow.SetModelContext(model);
                    GapWindow.SetModelContext(model);
                    ClashWindow.SetModelContext(model);
                    PointCloudWindow.SetModelContext(model);
                    DeviationWindow.SetModelContext(model);
                    CloudFilterWindow.SetModelContext(model);
                });
            };
            app.Application.DocumentClosing += delegate(object s, DocumentClosingEventArgs e)
            {
                SafeUi(delegate
                {
                    // The windows receive only the key, computed while the document is still open.
                    string key = ModelContexts.KeyOf(e.Document);
                    BoardWindow.ModelClosing(key);
                    ViewpointWindow.ModelClosing(key);
                    GapWindow.ModelClosing(key);
                    ClashWindow.ModelClosing(key);
                    PointCloudWindow.ModelClosing(key);
                    DeviationWindow.ModelClosing(key);
                    CloudFilterWindow.ModelClosing(key);
                });
            };
        }

        /// <summary>
        /// Returns null on success or a message for the caller to show. Board, Settings, Tracker
        /// and Pano360 need no project document; every other tool needs an open non-family project.
        /// </summary>
        public static string Open(UIApplication app, Tool tool)
        {
            EnsureEventsHooked(app);
            Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
            IntPtr owner = app.MainWindowHandle;
            if (tool == Tool.Board)
            {
                BoardWindow.ShowSingle(owner, ModelContexts.For(doc));
                return null;
            }
            if (tool == Tool.Settings)
            {
                SettingsWindow.OpenFromRevit(owner);
                return null;
            }
            if (tool == Tool.Tracker)
            {
                ViewpointWindow.ShowSingle(owner, ModelContexts.For(doc), RevitViewpointHost.Instance);
                return null;
            }
            if (tool == Tool.Pano360)
            {
                // The bridge's result is passed back as is, so it may also be a message.
                return WorkspaceBridge.OpenWorkspace(app);
            }
            if (doc == null || doc.IsFamilyDocument)
            {
                return "Open a project model first.";
            }
            var model = ModelContexts.For(doc);
            Log.Write("open " + tool.ToString());
            // CloudColours has no case of its own and, like any unnamed value, opens
            // PointCloudWindow through the default branch.
            switch (tool)
            {
                case Tool.CeilingGaps:
                    GapWindow.ShowSingle(owner, model, RevitViewpointHost.Instance);
                    break;
                case Tool.Clash:
                    ClashWindow.ShowSingle(owner, model, RevitViewpointHost.Instance);
                    break;
                case Tool.Deviation:
                    DeviationWindow.ShowSingle(owner, model, RevitViewpointHost.Instance);
                    break;
                case Tool.CloudFilter:
                    CloudFilterWindow.ShowSingle(owner, model, RevitViewpointHost.Instance);
                    break;
                default:
                    PointCloudWindow.ShowSingle(owner, model, RevitViewpointHost.Instance);
                    break;
            }
            return null;
        }

        public enum Tool
        {
            Board,            // 0
            Tracker,          // 1
            CeilingGaps,      // 2
            Clash,            // 3
            Deviation,        // 4 - Deviation Map
            Pano360,          // 5
            CloudColours,     // 6
            CloudFilter,      // 7 - TormeTia Cloud Filter
            Settings          // 8
        }

        /// <summary>
        /// Any exception from a handler is discarded without logging, so it never propagates into
        /// Revit's event dispatch.
        /// </summary>
        private static void SafeUi(Action action)
        {
            try { action(); }
            catch { }
        }

        private static void EnsureModelFolder(Autodesk.Revit.DB.Document doc)
        {
            // A null document, or a document with no model context, registers nothing.
            var model = doc == null ? null : ModelContexts.For(doc);
            if (model == null)
            {
                return;
            }
            // Prefers the context's BoardsFolder and otherwise falls back to the folder saved in
            // settings for the model key. That fallback is null when settings hold no entry for
            // the key.
            CloudChecks.RegisterFolder(
                !string.IsNullOrEmpty(model.BoardsFolder)
                    ? model.BoardsFolder
                    : BoardSettings.Load().Model(model.Key, false)?.Folder);
        }
    }
}
