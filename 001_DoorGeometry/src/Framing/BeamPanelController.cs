using System;
using Accounts;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using RevitCommands;
using WindowGeometry;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace Framing;

/// <summary>The beam panel: commands chosen in the panel are queued and run through an external event
/// (one queued command at a time).</summary>
internal static class BeamPanelController
{
    private static SectionEditorWindow _panel;
    private static Document _document;
    private static ExternalEvent _externalEvent;
    private static BeamPanelCommand _pendingCommand;
    private static BeamPanelCommand _activeState;

    private static void RequestCommand(BeamPanelCommand command)
    {
        // A new request replaces any command still waiting, so only the latest one runs.
        Log.Info("Fast Beam: panel: " + command + (_activeState != BeamPanelCommand.None ? " (while " + _activeState + ": Esc first)" : ""));
        _pendingCommand = command;
        // While a command is active, the panel sends Escape to end it, and the queued command is
        // raised from CancelCurrent once the active state is cleared.
        if (_activeState != BeamPanelCommand.None)
        {
            _panel?.SendEscape();
            return;
        }
        _externalEvent?.Raise();
    }
    
    public static bool HasPendingCommand => _pendingCommand != BeamPanelCommand.None;
    
    public static void SetActiveState(BeamPanelCommand state)
    {
        _activeState = state;
        _panel?.SetMode(state);
    }
    
    public static void CancelCurrent()
    {
        if (_activeState == BeamPanelCommand.None) return;
        _activeState = BeamPanelCommand.None;
        _panel?.SetMode(BeamPanelCommand.None);
        // The external event is raised here only when a command is still waiting, so cancelling
        // with nothing queued does nothing more.
        if (_pendingCommand != BeamPanelCommand.None) _externalEvent?.Raise();
    }
    
    public static bool IsPanelOpen => _panel is not null;
    
    /// <summary>
    /// With the panel closed, the saved setting decides; otherwise the panel's pinned state does.
    /// </summary>
    public static bool GetDisallowJoin => _panel?.IsPinned() ?? FitSettings.Load().BeamDisallowJoin;
    
    /// <summary>
    /// Auto-join counts as on when no panel is open.
    /// </summary>
    public static bool IsAutoJoinEnabled => _panel?.IsLocked() ?? true;
    
    public static void ShowMessage(string text)
    {
        _panel?.SelectFamily(text);
    }
    
    public static void ShowMessage(string text, bool ok = true)
    {
        _panel?.ShowStatus(text, ok);
    }
    
    public static SectionEditorWindow GetPanel => _panel;
    
    public static string GetTypeLabel(FamilySymbol symbol)
    {
        return symbol.FamilyName + " : " + symbol.Name;
    }
    
    private static void ClosePanel()
    {
        // The fields are cleared before Close, so code that runs while the window closes already
        // sees the panel as closed.
        var panel = _panel;
        _panel = null;
        _document = null;
        try
        {
            panel?.Close();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private sealed class PanelEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            var command = _pendingCommand;
            // The pending command is taken and cleared before running, so a request made during
            // the run queues afresh instead of being lost or repeated.
            _pendingCommand = BeamPanelCommand.None;
            // A command raised after the panel closed is dropped.
            if (command == BeamPanelCommand.None || _panel is null) return;

            try
            {
                new FastBeamCommand { BeamOptions = command }.RunCommand(app);
            }
            catch (Exception ex)
            {
                Log.Info("Fast Beam panel: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                TaskDialog.Show("Fast Beam", "That could not be done: " + ex.Message);
            }
        }

        public string GetName()
        {
            return "TormeTia: beam panel";
        }
    }
}
