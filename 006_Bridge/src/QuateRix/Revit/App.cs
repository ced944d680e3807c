using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Bridge;

namespace QuateRix.Revit
{
    /// <summary>
    /// The QuateRix link inside Revit: started and stopped by the TormeTia add-in,
    /// which also sets the licence check and the build hooks its own tools answer.
    /// </summary>
    public static class App
    {
        /// <summary>Whether the licence lets the link's tools run; asked on every call.</summary>
        public static Func<bool> Allowed;

        /// <summary>The hooks the TormeTia add-in sets; null while it is not loaded.</summary>
        public static Func<UIDocument, PipeOrder, PipeOutcome> MakePipes;
        public static Func<UIDocument, WallOrder, BuildOutcome> MakeWalls;
        public static Func<UIDocument, FloorOrder, BuildOutcome> MakeFloors;
        public static Func<UIDocument, RunOrder, PipeOutcome> MakeRuns;
        public static Func<UIDocument, string, List<XYZ>, IList<TraceResult>> TraceRuns;

        public static string Version
        {
            get { return typeof(App).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>At Revit's start-up, on Revit's thread: the pipe server starts listening.</summary>
        public static void Startup(UIControlledApplication application)
        {
            PipeLink.Start2();
        }

        public static void Shutdown()
        {
            PipeLink.Stop();
        }

        /// <summary>
        /// The ribbon's QuateRix button: the link's state and its last calls, with
        /// Turn on or Turn off.
        /// </summary>
        public static void ShowLink()
        {
            TaskDialog dialog = new TaskDialog("QuateRix");
            dialog.MainInstruction = PipeLink.Running ? "QuateRix is on: pipe " + PipeLink.PipeName : "QuateRix is off.";
            lock (PipeLink.RecentCalls)
            {
                dialog.MainContent = PipeLink.CompletedCalls + " call(s) answered."
                    + (PipeLink.RecentCalls.Count > 0 ? "\n" + string.Join("\n", PipeLink.RecentCalls) : "");
            }
            dialog.AddCommandLink(PipeLink.Running ? TaskDialogCommandLinkId.CommandLink2 : TaskDialogCommandLinkId.CommandLink1,
                PipeLink.Running ? "Turn off" : "Turn on");
            dialog.CommonButtons = TaskDialogCommonButtons.Close;
            dialog.DefaultButton = TaskDialogResult.Close;
            TaskDialogResult answer = dialog.Show();
            if (answer == TaskDialogResult.CommandLink1) PipeLink.Start2();
            else if (answer == TaskDialogResult.CommandLink2) PipeLink.Stop();
        }

        public static void OpenLogFolder()
        {
            System.IO.Directory.CreateDirectory(Log.Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Log.Folder) { UseShellExecute = true });
        }
    }
}
