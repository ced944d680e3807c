/*
 * Keeps one shared, non-modal column options window and its state in static fields, so that pick
 * tools and the window can talk to each other. Show opens the window or reuses it for the active
 * document and wires its events. The window's type, size and pick requests are stored in fields.
 * They are then applied either by interrupting a running pick with an Escape key or by raising an
 * external event whose handler runs on Revit's API context. Bind records the column just fitted,
 * and TryBuildDescription later applies a pending request to that column.
 */
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using FittingKinds;
using System;
using System.Collections.Generic;
using System.Linq;
using TrimMep;
using WindowGeometry;

namespace Framing
{
    /// <summary>
    ///     The companion non-modal panel of the column pick tools: an external
    ///     event <see cref="panelEvent" /> applies a panel request (a type, a
    ///     size, or picking again) on Revit's API context.
    /// </summary>
    internal static class ColumnPanel
    {
        /// <summary>
        /// The document the open window was built for; Show reuses the window only while this is
        /// still valid and equals the active document.
        /// </summary>
        private static Document panelDocument;
        /// <summary>
        /// True while a pick tool runs with the window in pick mode; ApplyRequest uses it to choose
        /// between an Escape key and the external event.
        /// </summary>
        private static bool panelActive;
        /// <summary>
        /// Set by the window's Pick button and cleared by the event handler before it starts the
        /// tool again.
        /// </summary>
        private static bool restartRequested;
        /// <summary>
        /// Null until Show first reads the window's settings.
        /// </summary>
        private static ColumnFitOptions currentSettings;
        private static List<ShadingOptions> columns = new List<ShadingOptions>();

        public static ColumnFitOptions GetCurrentSettings()
        {
            return currentSettings;
        }

        private static void SetCurrentSettings(ColumnFitOptions settings)
        {
            currentSettings = settings;
        }

        public static List<ShadingOptions> GetColumns()
        {
            return columns;
        }

        private static void SetColumns(List<ShadingOptions> list)
        {
            columns = list;
        }

        public static ShadingOptions FirstColumn()
        {
            // Null when no family has both the chosen name and an Enabled flag equal to
            // IsStructural, including when the list is empty.
            return GetColumns().FirstOrDefault(column =>
                column.Name == GetCurrentSettings()?.Family && column.Enabled == GetCurrentSettings().IsStructural);
        }

        /// <summary>
        ///     Begin the column fit. <paramref name="settings" /> come from the
        ///     caller; <paramref name="title" /> names the command in messages
        ///     and in the panel's trace.
        /// </summary>
        public static void Show(UIApplication uiApp, FitSettings settings, string title)
        {
            // Drops any earlier pick mode and pending request before the new command takes over
            // the window.
            EndPicking();

            Document doc = uiApp.ActiveUIDocument.Document;
            SetColumns(ReadColumnFamilies(doc));
            // Created once and kept across calls, so every window shares one handler.
            if (panelEvent == null)
            {
                panelEvent = ExternalEvent.Create(new PanelEventHandler());
            }
            commandTitle = title;

            // Same document: only the family list and pick mode are refreshed, and the window
            // keeps its settings.
            if (panel != null && panelDocument != null && panelDocument.IsValidObject && panelDocument.Equals(doc))
            {
                panel.UpdateFamilies(GetColumns());
                SetCurrentSettings(panel.GetSettings());
                panel.SetPickMode(title, true);
                panelActive = true;
            }
            else
            {
                // A panel open on another document is replaced at its place.
                double? left = null;
                double? top = null;
                // The old window's position is kept so the new one opens at the same place.
                if (panel != null)
                {
                    left = panel.Left;
                    top = panel.Top;
                    ClosePanel();
                }
                ColumnOptionsWindow window = ColumnOptionsWindow.Open(uiApp.MainWindowHandle, GetColumns(),
                    FamilyNameLookup.GetLevelNames(doc), ColumnFitOptions.FromSettings(settings), left, top);
                panel = window;
                panelDocument = doc;
                // A fit from the old document is forgotten, so a request cannot reach it before
                // Bind runs again.
                fitPlacement = null;
                fitFamilyId = null;
                SetCurrentSettings(window.GetSettings());
                PersistSettings(GetCurrentSettings());
                window.SetPickMode(title, true);
                // The key joins family, width and depth parameter, such as "F|W|D", so that only
                // changes to these three are logged, while every change is persisted.
                string lastKey = GetCurrentSettings().Family + "|" + GetCurrentSettings().WidthParam + "|"
                    + GetCurrentSettings().DepthParam;
                window.SettingsChanged += changed =>
                {
                    SetCurrentSettings(changed);
                    PersistSettings(changed);
                    string key = changed.Family + "|" + changed.WidthParam + "|" + changed.DepthParam;
                    if (key != lastKey)
                    {
                        lastKey = key;
                        Log.Info(commandTitle + ": panel: " + changed);
                    }
                };
                window.TypeChosen += typeName =>
                {
                    // A type choice cancels any pending size; SizeApplied does the reverse, so
                    // only one request is ever pending.
                    requestedType = typeName;
                    requestedSize = null;
                    Log.Info(string.Format("{0}: panel: type '{1}' asked for the last column", commandTitle,
                        typeName));
                    ApplyRequest();
                };
                window.SizeApplied += (width, depth) =>
                {
                    requestedSize = new[] { width, depth };
                    requestedType = null;
                    Log.Info(string.Format("{0}: panel: size {1:0.#} x {2:0.#} mm asked for the last column",
                        commandTitle, width, depth));
                    ApplyRequest();
                };
                window.PickRequested += () =>
                {
                    Log.Info(commandTitle + ": Pick in the panel: the tool starts again");
                    // The tool is not started here but by the event handler, because starting it
                    // needs Revit's API context.
                    restartRequested = true;
                    panelEvent?.Raise();
                };
                window.Closed += (_, _) =>
                {
                    // Only the current window clears the fields, so a replaced window closing late
                    // cannot wipe out its successor.
                    if (ReferenceEquals(panel, window))
                    {
                        panel = null;
                        panelDocument = null;
                    }
                };
                panelActive = true;
            }
        }

        private static void PersistSettings(ColumnFitOptions settings)
        {
            // The saved settings are loaded and the window's values applied onto them before
            // saving.
            FitSettings stored = FitSettings.Load();
            settings.ApplyTo(stored);
            stored.Save();
        }

        /// <summary>
        ///     Every column family in the project, for the panel's list.
        /// </summary>
        private static List<ShadingOptions> ReadColumnFamilies(Document doc)
        {
            List<ShadingOptions> list = new List<ShadingOptions>();
            // Enabled families are read first, so they come before disabled ones in the list.
            foreach (bool enabled in new[] { true, false })
            {
                foreach (Family family in ColumnSizeCommand.GetColumnFamilies(doc, enabled))
                {
                    SectionShapeHelpers.GetSectionFlags(family, out bool transparent, out bool halftone, out string notes);
                    // Transparency holds the family's count of types, and Options holds its size
                    // parameter names.
                    list.Add(new ShadingOptions
                    {
                        Name = family.Name,
                        Enabled = enabled,
                        Transparent = transparent,
                        Halftone = halftone,
                        Notes = notes,
                        Transparency = family.GetFamilySymbolIds().Count,
                        Options = ColumnSizeCommand.GetSizeParameterNames(doc, family)
                    });
                }
            }
            return list;
        }

        /// <summary>
        ///     Show the sizes for the column just fitted in the panel, with
        ///     their note.
        /// </summary>
        public static void Bind(Document doc, ElementId familyId,
            PanelPlacement placement,
            string description,
            IList<ElementSizing> sizes, string note)
        {
            // Kept so that a later type or size request applies to this column.
            fitDocument = doc;
            fitFamilyId = familyId;
            fitPlacement = placement;
            panel?.ShowColumnTypes(description, placement.Width, placement.Height, placement.IsMirrored, sizes, note);
            // An empty status clears any earlier message.
            panel?.SetStatus("", true);
        }

        /// <summary>Show a status line on the panel.</summary>
        public static void ShowStatus(string message, bool success)
        {
            panel?.SetStatus(message, success);
        }

        /// <summary>
        ///     Apply the type or size the panel asked for, if any; a caught
        ///     failure is shown on the panel with its wording and named in the
        ///     trace. False when nothing was asked for.
        /// </summary>
        public static bool TryBuildDescription(Document doc, out string message)
        {
            message = null;
            // The request is taken and cleared before it is applied, so each request runs at most
            // once even when applying it throws.
            string typeName = requestedType;
            double[] size = requestedSize;
            requestedType = null;
            requestedSize = null;
            if (typeName == null && size == null)
            {
                return false;
            }
            try
            {
                IList<ElementSizing> sizes;
                // Works on the document, family and placement recorded by Bind, not on the doc
                // argument.
                string result = ColumnSizeCommand.ApplyColumnSize(fitDocument, fitFamilyId, fitPlacement,
                    GetCurrentSettings(), typeName, size, commandTitle, out sizes, out string note);
                message = result;
                if (sizes != null)
                {
                    // The type list is refreshed only when the command returns sizes; the status
                    // is updated either way.
                    panel?.ShowColumnTypes(result, fitPlacement.Width, fitPlacement.Height, fitPlacement.IsMirrored,
                        sizes, note);
                }
                panel?.SetStatus(result, true);
            }
            catch (UtilityException ex)
            {
                message = ex.Message;
                Log.Info("Message to the user: " + message);
                // Other exception types propagate to the caller, for example to the event handler,
                // which reports them.
                panel?.SetStatus("✗ " + message, false);
            }
            // True whenever a request was pending, including when it failed.
            return true;
        }

        private static void ApplyRequest()
        {
            // During a pick, the Escape key interrupts the running tool; with no tool running, the
            // external event applies the request instead.
            if (panelActive)
            {
                panel?.SendEscapeKey();
            }
            else
            {
                panelEvent?.Raise();
            }
        }

        /// <summary>
        ///     End the panel's picking mode and drop any pending request.
        /// </summary>
        public static void EndPicking()
        {
            // Nothing is cleared when no pick is active, so a request made outside picking
            // survives this call.
            if (!panelActive)
            {
                return;
            }
            panelActive = false;
            requestedType = null;
            requestedSize = null;
            panel?.SetPickMode(commandTitle, false);
        }

        private static void ClosePanel()
        {
            // The fields are cleared before closing, so the Closed handler finds another window
            // reference and leaves them alone.
            ColumnOptionsWindow win = panel;
            panel = null;
            panelDocument = null;
            try
            {
                // An InvalidOperationException from Close is ignored, so replacing the window goes
                // on.
                win?.Close();
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Raising the external event is the way to get back onto Revit's
        // own API context from the panel.
        private static ExternalEvent panelEvent;

        /// <summary>
        /// The width, height and mirroring of a fitted column, passed on to the window's type list.
        /// </summary>
        internal sealed class PanelPlacement
        {
            public double OffsetX;
            public double Width;
            public double Height;
            public bool IsMirrored;
        }

        private sealed class PanelEventHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                // Every exception is logged with its stack trace and shown in a dialog, so none
                // leaves Execute.
                try { Run(app); }
                catch (System.Exception ex)
                {
                    Log.Info(commandTitle + " panel: " + ex.GetType().Name + ": " + ex.Message
                        + '\n' + ex.StackTrace);
                    // A UtilityException message is shown as is; any other message gets a generic
                    // prefix.
                    TaskDialog.Show(commandTitle, ex is UtilityException ? ex.Message
                        : "That could not be done: " + ex.Message);
                }
            }

            private static void Run(UIApplication app)
            {
                // Without an active document, nothing is done and any pending request stays
                // pending.
                Document doc = app.ActiveUIDocument?.Document;
                if (doc is null)
                {
                    return;
                }
                if (restartRequested)
                {
                    restartRequested = false;
                    requestedType = null;
                    requestedSize = null;
                    // The command title picks the tool: exactly "Pick to Column" starts
                    // PickToColumnTool, and any other title starts PickColumnTool.
                    RevitCommandBase tool = commandTitle == "Pick to Column"
                        ? new PickToColumnTool()
                        : (RevitCommandBase)new PickColumnTool();
                    tool.RunCommand(app);
                    // If the tool ended picking, the window is switched out of pick mode.
                    if (!panelActive)
                    {
                        panel?.SetPickMode(commandTitle, false);
                    }
                    return;
                }
                // Reached only when no restart was asked for; a pending type or size request is
                // applied and its result logged.
                if (TryBuildDescription(doc, out string message) && message is not null)
                {
                    Log.Info(commandTitle + " (no tool running): " + message);
                }
            }

            public string GetName()
            {
                // The name Revit shows for this external event.
                return "TormeTia: column panel";
            }
        }

        /// <summary>
        /// The title passed to the latest Show; it is used in logs, in dialogs and to choose the
        /// tool on restart.
        /// </summary>
        private static string commandTitle = "";

        /// <summary>
        /// The single open window, or null after it closes.
        /// </summary>
        private static ColumnOptionsWindow panel;

        /// <summary>
        /// The pending type or size request; at most one is non-null at a time, and width and depth
        /// are in millimetres.
        /// </summary>
        private static string requestedType;
        private static double[] requestedSize;

        /// <summary>
        /// The fit recorded by Bind; Show clears the family and placement when it opens a new
        /// window.
        /// </summary>
        private static Document fitDocument;
        private static ElementId fitFamilyId;
        private static PanelPlacement fitPlacement;
    }
}
