using System;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace DoorGeometry;
/// <summary>
/// Launcher of the door panel: it keeps ONE dialog alive instead of closing and
/// reopening it. Only the Revit thread may run the door command, so a panel
/// request is stored and forwarded with Raise, and the Execute runs it on that thread.
/// </summary>
internal static partial class DoorPanelController {
  static DoorSizeDialog _dialog;
  static ExternalEvent _event;          // dialog requests, run on the Revit thread
  static DoorAction _pending;        // requested by the panel, waiting for the Execute
  static DoorAction _workingFor;     // running now: a new request sends Esc first
  public static ElementId selectedElementId;
  public static ElementId selectedTypeId;
  public static XYZ selectedPoint;
  public static bool isSnapped;
  public static bool isPreviewing;
  public static string doorKind;
  public static ElementId selectedHostId;
  public static XYZ selectedLocation;

  /// <summary>
  /// Opens the door panel. If it is already open in the same mode, it stays
  /// open and is brought to the front; otherwise it is closed and opened again.
  /// </summary>
  public static void Open(UIApplication app, bool retry = false) {
    var doc = app.ActiveUIDocument?.Document;
    if (doc == null) throw new UtilityException("Open a project first.");
    // The handler lives for the whole session; creating it only once keeps every later Raise going
    // to the same queue.
    _event ??= ExternalEvent.Create(new PanelEventHandler());
    // Already open: keep it and keep its place.
    if (_dialog != null && _dialog.IsSyncing == retry) { _dialog.Activate(); return; }
    // A panel in the other sync mode is closed and replaced; its Closed handler then finds a
    // different _dialog and leaves the new state alone.
    if (_dialog != null) _dialog.Close();
    var s = FitSettings.Load();
    var dialog = DoorSizeDialog.OpenDialog(app.MainWindowHandle, s.LastDoorKind, s.DoorCutHeightMm, retry);
    _dialog = dialog;
    dialog.ActionRequested += OnActionRequested;
    dialog.PickRequested += () => {
      Log.Info("Fast Door: Stop in the panel");
      _pending = DoorAction.None;
      // Stop clears the waiting request before Esc, so ClearState finds nothing to raise once the
      // running command ends.
      if (_workingFor != DoorAction.None) dialog.SendEscapeKey();
    };
    dialog.DoorTypeChanged += (string kind) => {
      var t = FitSettings.Load();
      t.LastDoorKind = kind; t.Save();
      Log.Info("Fast Door: panel: kind " + kind);
    };
    // Dismissed: forget it and its selection, and end a command that still waits on it.
    dialog.Closed += (_, _) => {
      // A replaced panel closes after the new one is set; without this check it would wipe the new
      // panel's selection.
      if (_dialog != dialog) return;
      _dialog = null;
      selectedHostId = null; selectedTypeId = null; selectedElementId = null; selectedLocation = null; selectedPoint = null;
      isSnapped = isPreviewing = false;
      doorKind = null;
      // Esc is sent even though the panel is gone, so a command still waiting on input ends
      // instead of hanging.
      if (_workingFor != DoorAction.None) dialog.SendEscapeKey();
    };
    Log.Info("Fast Door: panel opened, kind '" + dialog.SelectedDoorType + "'");
  }

  static void OnActionRequested(DoorAction r) {
    Log.Info("Fast Door: panel: " + r + (_workingFor == DoorAction.None ? "" : " (while " + _workingFor + ": Esc first)"));
    // Only the latest request is kept; a second click before Execute replaces the first rather
    // than queueing it.
    _pending = r;
    // A command is still running: cancel it with Esc first, ClearState raises the request afterwards.
    if (_workingFor != DoorAction.None) _dialog?.SendEscapeKey();
    else _event?.Raise();
  }

  /// <summary>True while the door panel is open.</summary>
  public static bool IsOpen => _dialog != null;
  /// <summary>The door panel itself, while it is open.</summary>
  public static DoorSizeDialog Panel => _dialog;

  /// <summary>Marks the action now running and shows it in the panel.</summary>
  public static void SetState(DoorAction state) {
    _workingFor = state;
    _dialog?.SetActionState(state);
  }

  /// <summary>Ends the running action and raises a request that waited for it.</summary>
  public static void ClearState() {
    // Returning here keeps a repeated ClearState from raising the event twice for one pending
    // request.
    if (_workingFor == DoorAction.None) return;
    _workingFor = DoorAction.None;
    _dialog?.SetActionState(DoorAction.None);
    if (_pending != DoorAction.None) _event?.Raise();
  }

  /// <summary>Show a line in the panel's note row.</summary>
  public static void SendInput(string text, bool warn = true) =>
    _dialog?.ShowMessage(text, warn);

  sealed class PanelEventHandler : IExternalEventHandler {
    public void Execute(UIApplication app) {
      // The request is taken and cleared before running, so a request made during the command is
      // kept for the next Raise.
      var r = _pending;
      _pending = DoorAction.None;
      // A request that outlives its panel is dropped rather than run with no panel to report to.
      if (r == DoorAction.None || _dialog == null) return;
      try {
        new FastDoorEditCommand { Settings = r }.RunCommand(app);
      } catch (Exception x) {
        Log.Info("Fast Door panel: " + x.GetType().Name + ": " + x.Message + "\n" + x.StackTrace);
        TaskDialog.Show("Fast Door", "That could not be done: " + x.Message);
      }
    }

    public string GetName() => "TormeTia: door panel";
  }
}
