/*
 * Runs a single beam panel window per document and routes its commands into Revit through one
 * shared ExternalEvent. A command the panel asks for is stored in _pendingCommand, which holds
 * only the latest request. It is raised at once when no command is active; otherwise the panel is
 * sent Escape, and CancelCurrent raises the event once the active state is cleared.
 * PanelEventHandler.Execute takes the pending command, clears it, and runs FastBeamCommand with
 * it. The chosen type and the join option are saved to FitSettings whenever the panel reports a
 * change.
 */
using System;
using System.Linq;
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
        Log.Info("Fast Beam: panel: " + command + (_activeState != BeamPanelCommand.None ? " (while " + _activeState + ": Esc first)" : ""));
        // A newer request overwrites one not yet run, so only the last request is kept.
        _pendingCommand = command;
        // While a command is active, Escape is sent instead of raising the event, and the stored
        // command waits for CancelCurrent.
        if (_activeState != BeamPanelCommand.None)
        {
            _panel?.SendEscape();
            return;
        }
        _externalEvent?.Raise();
    }
    
    /// <summary>
    /// Opens the Fast Beam panel on the project's framing types (the last one chosen selected), or
    /// refreshes the open one and brings it forward.
    /// </summary>
    public static void OpenPanel(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document ?? throw new App.Commands.UtilityException("Open a project first.");
        // One handler for the session, so every Raise goes to the same queue.
        _externalEvent ??= ExternalEvent.Create(new PanelEventHandler());
        var settings = FitSettings.Load();
        var keys = DoorGeometry.BeamSectionHelpers.GetFramingSymbols(doc).Select(GetTypeLabel).ToList();
        // Reopening on the same document keeps the window and its current selection; a different
        // document closes the old panel and launches a new one.
        if (_panel != null && _document == doc)
        {
            _panel.LoadFamilies(keys, _panel.SelectedFamily);
            _panel.Activate();
            return;
        }
        ClosePanel();
        var panel = SectionEditorWindow.Launch(app.MainWindowHandle, keys, settings.LastBeamTypeName, settings.BeamDisallowJoin);
        _panel = panel;
        _document = doc;
        panel.ModeRequested += RequestCommand;
        panel.CancelRequested += () =>
        {
            _pendingCommand = BeamPanelCommand.None;
            if (_activeState != BeamPanelCommand.None) _panel?.SendEscape();
        };
        panel.FamilySelected += key =>
        {
            var s = FitSettings.Load();
            s.LastBeamTypeName = key;
            s.Save();
        };
        panel.MarkingChanged += on =>
        {
            var s = FitSettings.Load();
            s.BeamDisallowJoin = on;
            s.Save();
        };
        // A replaced panel closing late must not clear the new one.
        panel.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_panel, panel)) return;
            _panel = null;
            _document = null;
        };
        Log.Info("Fast Beam: panel opened, " + keys.Count + " framing type(s)");
    }

    /// <summary>Lists a type just made and makes it the panel's chosen type.</summary>
    public static void ApplyType(Document document, FamilySymbol symbol)
    {
        _panel?.LoadFamilies(DoorGeometry.BeamSectionHelpers.GetFramingSymbols(document).Select(GetTypeLabel).ToList(), GetTypeLabel(symbol));
        var settings = FitSettings.Load();
        settings.LastBeamTypeName = GetTypeLabel(symbol);
        settings.Save();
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
        // Raises the event only if a request arrived while the previous command was active.
        if (_pendingCommand != BeamPanelCommand.None) _externalEvent?.Raise();
    }
    
    public static bool IsPanelOpen => _panel is not null;
    
    /// <summary>
    /// Uses the panel's IsPinned while the panel is open, and the saved setting otherwise.
    /// </summary>
    public static bool GetDisallowJoin => _panel?.IsPinned ?? FitSettings.Load().BeamDisallowJoin;
    
    /// <summary>
    /// Counts as enabled when no panel is open.
    /// </summary>
    public static bool IsAutoJoinEnabled => _panel?.IsLocked ?? true;
    
    /// <summary>
    /// A call with only a text argument binds to this overload rather than the one with an optional
    /// parameter; both show the message as a success.
    /// </summary>
    public static void ShowMessage(string text)
    {
        _panel?.ShowStatus(text, true);
    }
    
    public static void ShowMessage(string text, bool ok = true)
    {
        _panel?.ShowStatus(text, ok);
    }
    
    public static SectionEditorWindow GetPanel => _panel;
    
    public static string GetTypeLabel(FamilySymbol symbol)
    {
        // The "Family : Type" string serves as the key in the panel list and as LastBeamTypeName
        // in the settings.
        return symbol.FamilyName + " : " + symbol.Name;
    }
    
    private static void ClosePanel()
    {
        var panel = _panel;
        // The fields are cleared before Close, so the old panel's Closed handler finds a different
        // _panel and leaves the state alone.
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
            // The command is taken and cleared before it runs, so a request made during the run
            // stays for the next Raise; nothing runs once the panel has closed.
            _pendingCommand = BeamPanelCommand.None;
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
