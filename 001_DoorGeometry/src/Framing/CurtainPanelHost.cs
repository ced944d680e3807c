using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Accounts;
using App.Commands;
using Commands;
using WindowGeometry;
namespace Framing
{
    // Hosts the Fast Curtain panel and runs its jobs through an ExternalEvent.
    internal static partial class CurtainPanelHost
    {
        // The open panel, or null.
        private static CurtainWindow currentPanel;

        // The ExternalEvent, made once on first use (it needs the UI context). Raising it runs the
        // pending action at the next Revit API idle.
        private static ExternalEvent externalEvent;

        // The job captured by the panel's callback, waiting for the handler to run it.
        private static DoorAction pendingAction = DoorAction.None;

        // The tool the user has started (Esc to stop).
        private static DoorAction activeAction = DoorAction.None;

        public static Autodesk.Revit.DB.ElementId PrimaryElementId;
        public static Autodesk.Revit.DB.ElementId SecondaryElementId;
        public static Autodesk.Revit.DB.XYZ AnchorPoint;
        // The direction the scanned curtain runs in from AnchorPoint, and the grid read from it.
        public static Autodesk.Revit.DB.XYZ AnchorDirection;
        public static FacadeGrid ScanGrid;
        // Reset when the panel closes.
        public static bool KeepPanelOpen = false;

        // Opens the panel (once), or brings the open one forward.
        public static void ShowPanel(Autodesk.Revit.UI.UIApplication uiApp, bool keepOpen = false)
        {
            if (uiApp.ActiveUIDocument?.Document == null)
            {
                throw new UtilityException("Open a project first.");
            }

            // The event is created before the panel exists and is kept across panels, so every
            // later open reuses the same handler.
            if (CurtainPanelHost.externalEvent == null)
            {
                CurtainPanelHost.externalEvent = ExternalEvent.Create(new PanelEventHandler());
            }

            // Set even when the panel is already open, so the flag always matches the last
            // request.
            KeepPanelOpen = keepOpen;
            if (CurtainPanelHost.currentPanel != null)
            {
                // Already open: put it into the state asked for.
                CurtainPanelHost.currentPanel.SetEditMode(keepOpen);
                CurtainPanelHost.currentPanel.Activate();
                return;
            }

            CurtainWindow panel = CurtainWindow.Open(uiApp.MainWindowHandle);
            panel.SetEditMode(keepOpen);
            CurtainPanelHost.currentPanel = panel;

            panel.AddPickStateRequested(QueueAction);

            // Esc from the panel: drop the pending job and stop the running tool.
            panel.AddPickStateRequested(() =>
            {
                CurtainPanelHost.pendingAction = DoorAction.None;
                if (CurtainPanelHost.activeAction != DoorAction.None)
                {
                    panel.SendEscape();
                }
            });

            // The panel closed: forget it, and send Esc in case a pick is waiting.
            panel.Closed += (sender, e) =>
            {
                // A panel that has been replaced must not clear the state of the one now open.
                if (CurtainPanelHost.currentPanel != panel)
                {
                    return;
                }

                CurtainPanelHost.currentPanel = null;
                CurtainPanelHost.AnchorDirection = null;
                CurtainPanelHost.ScanGrid = null;
                CurtainPanelHost.SecondaryElementId = null;
                CurtainPanelHost.PrimaryElementId = null;
                CurtainPanelHost.AnchorPoint = null;
                CurtainPanelHost.KeepPanelOpen = false;
                if (CurtainPanelHost.activeAction != DoorAction.None)
                {
                    // Without this, a pick still waiting in the host would outlive the panel that
                    // started it.
                    panel.SendEscape();
                }
            };

            Log.Info("Fast Curtain: panel opened");
        }


        // The panel asked for a job: take it (overwriting a pending one) and ask for it to run.
        private static void QueueAction(DoorAction action)
        {
            Log.Info("Fast Curtain: panel: " + action.ToString() + (CurtainPanelHost.activeAction == DoorAction.None ? "" : " (while " + CurtainPanelHost.activeAction.ToString() + ": Esc first)"));
            CurtainPanelHost.pendingAction = action;
            // A running tool blocks the event, so Esc is sent instead; the pending job runs from
            // ResetState once the tool stops.
            if (CurtainPanelHost.activeAction != DoorAction.None)
            {
                CurtainPanelHost.currentPanel?.SendEscape();
                return;
            }

            // Several quick requests before the handler runs collapse into one run of the last
            // job.
            CurtainPanelHost.externalEvent?.Raise();
        }


        public static bool HasPanel()
        {
            return CurtainPanelHost.currentPanel != null;
        }


        // The open panel, or null.
        public static CurtainWindow GetPanel()
        {
            return CurtainPanelHost.currentPanel;
        }

        // Switches the tool on (None switches it off) and shows it on the panel too.
        public static void SetCurrentState(DoorAction action)
        {
            CurtainPanelHost.activeAction = action;
            CurtainPanelHost.currentPanel?.UpdateScanState(action);
        }

        // Esc: the tool turns off; a job still queued is run.
        public static void ResetState()
        {
            // Returns early so an Esc with no tool running never raises the event a second time.
            if (CurtainPanelHost.activeAction == DoorAction.None)
            {
                return;
            }

            CurtainPanelHost.activeAction = DoorAction.None;
            CurtainPanelHost.currentPanel?.UpdateScanState(DoorAction.None);
            // This is the second half of QueueAction: the job saved while a tool was running runs
            // now.
            if (CurtainPanelHost.pendingAction != DoorAction.None)
            {
                CurtainPanelHost.externalEvent?.Raise();
            }
        }

        // Shows a message on the panel.
        public static void SendMessage(string message, bool isError = true)
        {
            CurtainPanelHost.currentPanel?.SetStatus(message, !isError);
        }

        // Runs the panel's pending job in the Revit API context.
        private sealed class PanelEventHandler : Autodesk.Revit.UI.IExternalEventHandler
        {
            public void Execute(Autodesk.Revit.UI.UIApplication uiApp)
            {
                DoorAction action = CurtainPanelHost.pendingAction;
                // The job is cleared before it runs, so a request made while it runs is kept for
                // the next raise, not lost.
                CurtainPanelHost.pendingAction = DoorAction.None;
                // A job queued just before the panel closed is dropped here.
                if (action == DoorAction.None || CurtainPanelHost.currentPanel == null)
                {
                    return;
                }

                try
                {
                    new FastCurtainSettings
                    {
                        Settings = action
                    }.RunCommand(uiApp);
                }
                catch (Exception ex)
                {
                    // The whole exception goes to the log and only its message reaches the user,
                    // so a failed job never escapes into the host.
                    Log.Info("Fast Curtain panel: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                    Autodesk.Revit.UI.TaskDialog.Show("Fast Curtain", "That could not be done: " + ex.Message);
                }
            }


            public string GetName()
            {
                return "TormeTia: curtain panel";
            }
        }
    }
}
