using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using Framing;

namespace WindowGeometry;

/// <summary>
/// The modeless window panel's lifecycle. One panel at a time; it outlives any single command
/// and needs Revit-thread access after each click — an ExternalEvent raised from the panel's
/// button handlers.
/// </summary>
internal static partial class PanelController {
    /// <summary>
    /// Null whenever no panel is open; the Closed handler clears it only if this window is still
    /// the current one, so a replaced window's late close leaves its successor alone.
    /// </summary>
    private static OpeningWindow? panelWindow;
    private static ExternalEvent? externalEvent;
    /// <summary>
    /// The panel choice waiting to run; the event handler takes it and resets it, so one raise runs
    /// it at most once.
    /// </summary>
    private static DoorAction pendingAction = DoorAction.None;
    /// <summary>
    /// Non-None while a pick is in progress; a click then has to end the pick with Escape before
    /// the event is raised.
    /// </summary>
    private static DoorAction pickAction = DoorAction.None;
    public static ElementId? primaryElementId;
    public static ElementId? secondaryElementId;
    public static ElementId? pendingPreview;
    public static XYZ? pendingState;
    public static XYZ? originPoint;
    public static bool isAligned;
    public static bool isLocked;
    public static string? statusMessage;

    /// <summary>Shows the panel, or brings the open one to the front when it is already open in the same mode.</summary>
    public static void Open(UIApplication uiApp, bool editMode = false) {
        Document document = uiApp.ActiveUIDocument?.Document
            ?? throw new UtilityException("Open a project first.");
        // Created once and reused by every later panel, since the panel's clicks need a way back
        // onto the Revit thread.
        externalEvent ??= ExternalEvent.Create(new PanelEventHandler());
        // Same mode: bring it forward. Other mode: close the old one first so only one panel
        // exists.
        if (panelWindow != null && panelWindow.IsEditMode == editMode)
            panelWindow.Activate();
        else {
            panelWindow?.Close();
            OpeningWindow window = panelWindow = OpeningWindow.OpenWindow(uiApp.MainWindowHandle, editMode);
            // The delegate is cached so every panel registers the same handler instance.
            window.ActionRequested += PanelCallbacks.Handler ??= OnPanelAction;
            // The panel's Stop button: the choice waiting is dropped and a pick in progress ends.
            window.FlipLengthwiseOrdered += () => {
                pendingAction = DoorAction.None;
                if (pickAction != DoorAction.None)
                    window.CloseWithEscape();
            };
            window.Closed += (sender, e) => {
                // A window replaced by a newer one must not wipe the state the newer one now owns.
                if (!ReferenceEquals(panelWindow, window)) return;
                panelWindow = null;
                pendingPreview = null;
                pendingState = null;
                originPoint = null;
                primaryElementId = secondaryElementId = null;
                isAligned = isLocked = false;
                statusMessage = null;
                if (pickAction != DoorAction.None)
                    window.CloseWithEscape();
            };
            Log.Info("Fast Window: panel opened" + (editMode ? " (Edit Window)" : ""));
        }
    }

    private static void OnPanelAction(DoorAction action) {
        Log.Info("Fast Window: panel: " + action.ToString() + (pickAction == DoorAction.None ? "" : " (while " + pickAction.ToString() + ": Esc first)"));
        pendingAction = action;
        if (pickAction != DoorAction.None)
            panelWindow?.CloseWithEscape();
        else
            externalEvent?.Raise();
    }

    public static bool IsOpen() => panelWindow != null;

    public static OpeningWindow? CurrentWindow() => panelWindow;

    /// <summary>Records the pick in progress and passes it on to the panel.</summary>
    public static void SetMode(DoorAction action) {
        pickAction = action;
        panelWindow?.UpdateStepButtons(action);
    }

    /// <summary>Clears any in-progress pick, then runs a panel choice that was waiting on it.</summary>
    public static void ClearMode() {
        // Without a pick in progress nothing is waiting, so no event is raised.
        if (pickAction == DoorAction.None) return;
        pickAction = DoorAction.None;
        panelWindow?.UpdateStepButtons(DoorAction.None);
        // A click made during the pick was held back; now that the pick is over, it runs.
        if (pendingAction != DoorAction.None)
            externalEvent?.Raise();
    }

    /// <summary>Reports an outcome in the panel's status line.</summary>
    public static void SendMessage(string message, bool isError = true) => panelWindow?.ShowStatus(message, isError);

    /// <summary>Runs the panel's choice on the Revit thread; any throw names itself and says it didn't take.</summary>
    private sealed class PanelEventHandler : IExternalEventHandler {
        public void Execute(UIApplication uiApp) {
            // Take the choice and reset it before running, so a new click made during the run is
            // not lost or run twice.
            DoorAction action = pendingAction;
            pendingAction = DoorAction.None;
            // The panel may have closed between the raise and this call.
            if (action == DoorAction.None || panelWindow == null) return;
            try {
                new EditWindowCommand { EditSettings = action }.RunCommand(uiApp);
            } catch (Exception ex) {
                Log.Info("Fast Window panel: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                TaskDialog.Show("Fast Window", "That could not be done: " + ex.Message);
            }
        }

        public string GetName() => "TormeTia: window panel";
    }

    private static class PanelCallbacks {
        public static Action<DoorAction>? Handler;
    }
}
