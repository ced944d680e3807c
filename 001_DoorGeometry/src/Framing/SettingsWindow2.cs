/*
 * Builds a modal WPF settings dialog by reflection over FitSettings. Each public read-write
 * property of type string, double, int or bool can get a label and an editor, placed in a tab by
 * the static Definitions table or, when no definition names it and it is not hidden, in the Other
 * tab. ShowValues fills the editors from a FitSettings instance, and UpdateVisibility hides rows
 * by the current units and by the Show-all tick. ReadValues checks every editor before it writes
 * any of them back. Lengths are stored in the unit their property name ends with, but shown and
 * typed in the document's display units, converted through millimetres. A change of the Units
 * choice switches the unit mode at once, so a dialog closed without a true result puts the earlier
 * mode back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using Document = Autodesk.Revit.DB.Document;

namespace Framing
{
    /// <summary>
    /// Settings dialog: tabs of named controls over FitSettings, plus the
    /// LorreNia tab. Nothing is saved until Save.
    /// </summary>
    public sealed class SettingsWindow2 : Window
    {
        // Tab headers.
        private const string GeneralTab = "General";
        private const string PipeTab = "Pipe";
        private const string RoundDuctTab = "Round Duct";
        private const string RectDuctTab = "Rectangular Duct";
        private const string CableTrayTab = "Cable Tray";
        private const string ConduitTab = "Conduit";
        private const string MepToolsTab = "MEP tools (all systems)";
        private const string BoxTab = "Box";
        private const string SurfaceTab = "Surface";
        private const string WallTab = "Wall";
        private const string ColumnTab = "Column";
        private const string PythonTab = "Python engine";
        private const string RememberedTab = "Remembered choices";
        /// <summary>
        /// No definition uses this group. The constructor appends it as the last group and fills it
        /// with the editable properties that no definition names.
        /// </summary>
        private const string OtherTab = "Other";

        /// <summary>
        /// One editor per property that got a row: a CheckBox for bool, a ComboBox for a definition
        /// with choices, and a TextBox otherwise. Its keys are exactly the properties that
        /// ShowValues fills and ReadValues writes back, so a property without a row keeps whatever
        /// value the loaded settings held.
        /// </summary>
        private readonly Dictionary<PropertyInfo, FrameworkElement> editors = new Dictionary<PropertyInfo, FrameworkElement>();
        /// <summary>
        /// The properties of each settings tab built from Definitions or the Other group.
        /// UpdateVisibility hides a tab when none of these rows is visible. The tab built from
        /// lorreNiaPanel is not in this map, so that code never hides it.
        /// </summary>
        private readonly Dictionary<TabItem, List<PropertyInfo>> tabProperties = new Dictionary<TabItem, List<PropertyInfo>>();
        /// <summary>
        /// While it is unticked, only the rows named in CoreSettings are shown. Its Click handler
        /// only reruns UpdateVisibility. Its state is not written to the settings, so each new
        /// dialog opens in the short view.
        /// </summary>
        private readonly CheckBox showAllCheckBox = new CheckBox
        {
            Content = "Show all settings (advanced)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        /// <summary>
        /// tabs and introText are assigned in the constructor before the first ShowValues, so
        /// UpdateVisibility sees both of them.
        /// </summary>
        private TabControl tabs;
        private TextBlock introText;
        /// <summary>
        /// The instance being edited. ReadValues writes into it on Save, on Open settings.xml and
        /// also on a change of units, but the values reach disk only through settings.Save.
        /// </summary>
        private readonly FitSettings settings;
        private readonly Accounts.SettingsPanel lorreNiaPanel;
        private readonly TabItem lorreNiaTab;
        /// <summary>
        /// For each row, in this order: the label, the editor and, when the definition has a
        /// description, the description text block. Index 0 is always the label, and IsRowVisible
        /// relies on that. Every element of a row gets the same Visibility.
        /// </summary>
        private readonly Dictionary<PropertyInfo, List<FrameworkElement>> rowElements = new Dictionary<PropertyInfo, List<FrameworkElement>>();
        /// <summary>
        /// The row labels. They are kept so that UpdateVisibility can rewrite their unit suffix and
        /// so that ReadValues can name a rejected length in its message by the text the user sees.
        /// </summary>
        private readonly Dictionary<PropertyInfo, TextBlock> labels = new Dictionary<PropertyInfo, TextBlock>();
        /// <summary>
        /// Only TextBox rows get entries here and in shownValues. Both maps are replaced on every
        /// ShowValues, so after a units change or Restore defaults they hold the newly shown text
        /// and the value it came from.
        /// </summary>
        private readonly Dictionary<PropertyInfo, string> shownTexts = new Dictionary<PropertyInfo, string>();
        private readonly Dictionary<PropertyInfo, object> shownValues = new Dictionary<PropertyInfo, object>();
        /// <summary>
        /// Can be null. ShowFromWindow passes null, and ShowSettings passes its optional argument.
        /// Every LengthUnits call in this class receives the document as it is.
        /// </summary>
        private readonly Document document;
        /// <summary>
        /// The unit mode in force when the dialog opened. It is read before any editor exists, so
        /// it keeps that mode even after OnUnitsChanged switches LengthUnits to another one.
        /// </summary>
        private readonly string originalUnitsMode;
        /// <summary>
        /// True while OnUnitsChanged runs. The SelectionChanged events raised by its own
        /// ShowValues, or by putting the old item back, then return at once instead of re-entering
        /// the handler.
        /// </summary>
        private bool changingUnits;

        // Settings never shown in the Other tab.
        private static readonly string[] HiddenSettings =
        {
            "StraightenRuns", "StraightenLevelDegrees", "StraightenPlanDegrees",
            "StraightenNeighbourMm", "StraightenMaxShiftMm",
            "MepSizeMatchToleranceMm", "MepSizeStepMm", "MepSettingsVersion"
        };

        /// <summary>
        /// Each entry gives a group, the exact name of the FitSettings property it edits, a label,
        /// a description shown under the editor (none when empty), and optional choices. Entries of
        /// one group need not be adjacent: the Pipe entries after the MEP tools block still go to
        /// the Pipe tab, after its earlier rows. An entry whose key matches no editable property is
        /// dropped without a row.
        /// </summary>
        private static readonly SettingDefinition[] Definitions =
        {
            new SettingDefinition(GeneralTab, "UnitsMode", "Units",
                "Every length TormeTia shows, reads and makes: these settings, the panels' boxes, the messages, the sizes it rounds and the type names it gives. Auto: the open project's units (Manage > Project Units). Metric: millimeters. Imperial: feet and inches, typed and shown the way Revit does (1'-6 1/2\"; a plain number is feet).",
                "Auto", "Auto (the project's units)", "Metric", "Metric (mm)", "Imperial", "Imperial (feet and inches)"),
            new SettingDefinition(GeneralTab, "RibbonButtonMinWidth", "Ribbon: button width (px)",
                "Every button of the TormeTia tab is at least this wide, for more space between them. 0: Revit's own widths. Restart Revit after changing."),
            new SettingDefinition(GeneralTab, "ChooseMepOptions", "Pipe, Duct, Conduit, Tray: choose options",
                "When a Pipe, Duct, Conduit or Cable Tray tool starts, a panel shows its type, system, level, size, Comments and Mark (filled with the tool's own choice, or your last one). Off: the tools choose by themselves."),
            new SettingDefinition(GeneralTab, "CheckForUpdates", "Tell me about new versions",
                "TormeTia checks the website for a newer version (at startup and every 12 hours) and tells you once per version. Nothing is downloaded or installed by itself. Restart Revit after changing."),
            new SettingDefinition(GeneralTab, "PickWithoutHighlight", "Pick without highlight",
                "Click points (PickPoint) so Revit does not highlight the whole point cloud under the cursor. Off: the cloud is picked as an element."),
            new SettingDefinition(GeneralTab, "KeepPipeFitFiles", "Keep fit files",
                "Keep the points and results of every fit in %TEMP%\\TormeTia, to send to the developer."),
            new SettingDefinition(GeneralTab, "PointSpacingMm", "Point spacing (mm)", "Spacing of the points read from the cloud for Box and the click search."),
            new SettingDefinition(GeneralTab, "MaxPoints", "Max points read", "At most this many points are read in one go."),

            new SettingDefinition(PipeTab, "PipeCorridorRadiusMm", "Search radius (mm)", "Points farther than this from the clicks are not read."),
            new SettingDefinition(PipeTab, "PipeEndExtensionMm", "End extension (mm)", "How far past each click points are read."),
            new SettingDefinition(PipeTab, "PipeSizeMode", "Size mode",
                "Rounded: an existing size within the Rounded tolerance is used, otherwise a new size rounded to the Rounded step (no odd sizes). Exact: sizes follow the scan closely (Exact settings below). Existing only: always the nearest size of the pipe type, never a new one.",
                "Rounded", "Rounded", "Exact", "Exact", "ExistingOnly", "Existing only"),
            new SettingDefinition(PipeTab, "PipeSizeRoundToleranceMm", "Rounded: size match (mm)", "An existing size is used when its outside diameter is within the larger of this..."),
            new SettingDefinition(PipeTab, "PipeSizeRoundTolerancePercent", "Rounded: size match (%)", "...and this share of the scanned diameter."),
            new SettingDefinition(PipeTab, "PipeSizeRoundStepMm", "Rounded: new size step (mm)", "Otherwise a new size is the scanned diameter rounded to this (metric projects)."),
            new SettingDefinition(PipeTab, "PipeSizeRoundStepInches", "Rounded: new size step (in)", "The same in projects that show pipe sizes in inches."),
            new SettingDefinition(PipeTab, "PipeSizeMatchToleranceMm", "Exact: size match (mm)", "An existing size of the pipe type is used when its outside diameter is within this of the scan."),
            new SettingDefinition(PipeTab, "PipeSizeStepMm", "Exact: new size step (mm)", "A size added for a scanned pipe is rounded to this (metric projects)."),
            new SettingDefinition(PipeTab, "PipeSizeStepInches", "Exact: new size step (in)", "The same in projects that show pipe sizes in inches."),
            new SettingDefinition(PipeTab, "CustomPipeSearchRadiusMm", "Custom Pipe: search radius (mm)", "Custom Pipe measures the points within this of the line between the two clicks."),
            new SettingDefinition(PipeTab, "CustomPipePointSpacingMm", "Custom Pipe: point spacing (mm)", "Spacing of the points Custom Pipe reads (small pipes need fine spacing)."),
            new SettingDefinition(PipeTab, "FastPipeSeedRadiusMm", "Fast Pipe: search radius at the click (mm)", "Fast Pipe / Round Duct / Conduit find the run from the points within this of the click (ducts: at least 1000 mm). Smaller can measure the wrong thing."),
            new SettingDefinition(PipeTab, "FastPipeMaxGapMm", "Fast Pipe: longest gap (mm)", "An empty stretch longer than this ends the pipe; shorter ones (something in front of the pipe) are crossed."),
            new SettingDefinition(PipeTab, "FastPipeThinEndPercent", "Fast Pipe: cut thin ends (%)", "At each end, a stretch with fewer scan points than this share of the pipe's is not taken as pipe (stray points, edges of fittings). Higher: shorter pipes. 0: not cut."),
            new SettingDefinition(PipeTab, "FastPipeMaxLengthMm", "Fast Pipe: maximum length each way (mm)", "The pipe goes at most this far each way from the click."),
            new SettingDefinition(PipeTab, "PipeStraighten", "Draw straight",
                "Fast, Pick to and Custom Pipe (0.63.0): a pipe sloping a little is made level, one a little off the model's X / Y is turned onto it, and one nearly in line with a pipe of the same size already drawn takes its exact axis, so the pipes line up and join. Never more than the limit below from the scan."),
            new SettingDefinition(PipeTab, "PipeStraightenLevelDegrees", "Straight: level under (deg)", "A pipe sloping less than this is made level (this close to vertical: vertical); steeper ones keep their slope."),
            new SettingDefinition(PipeTab, "PipeStraightenPlanDegrees", "Straight: onto X / Y within (deg)", "A level pipe this close to the model's X or Y is turned onto it; a neighbour this close in direction is followed."),
            new SettingDefinition(PipeTab, "PipeStraightenNeighbourMm", "Straight: in line with a neighbour within (mm)", "A pipe of the same size whose axis passes this close to both ends of the new one (an end within 3 m) gives the new one its exact axis and height."),
            new SettingDefinition(PipeTab, "PipeStraightenMaxShiftMm", "Straight: move at most (mm)", "Straightening never moves an end farther than this from the scan; else the pipe stays as scanned."),

            new SettingDefinition(RoundDuctTab, "RoundDuctSearchRadiusMm", "Round duct search radius (mm)", "How far from the clicks points are read; 0 = default (1200)."),
            new SettingDefinition(RoundDuctTab, "CustomRoundDuctSearchRadiusMm", "Custom Round Duct: search radius (mm)", "Custom Round Duct measures the points within this of the line between the two clicks (the clicks are on the near surface: a large duct needs a wide strip)."),
            new SettingDefinition(RoundDuctTab, "RoundDuctSizeMatchPercent", "Round duct size match (%)", "Round ducts are often a little oval: a size within this share of the diameter is used too."),
            new SettingDefinition(RoundDuctTab, "RoundDuctFastSeedRadiusMm", "Fast: search radius at the click (mm)", "Fast Round duct: the points this close to the click find it."),
            new SettingDefinition(RoundDuctTab, "RoundDuctFastMaxGapMm", "Fast: longest gap (mm)", "An empty stretch longer than this ends the round duct (shorter ones are taken as something in front of it)."),
            new SettingDefinition(RoundDuctTab, "RoundDuctFastThinEndPercent", "Fast: cut thin ends (%)", "At each end, a stretch with fewer points than this share of the run is cut off (0: not)."),
            new SettingDefinition(RoundDuctTab, "RoundDuctFastMaxLengthMm", "Fast: maximum length each way (mm)", "The round duct goes at most this far each way from the click."),
            new SettingDefinition(RoundDuctTab, "RoundDuctSizeMode", "Size mode",
                "Rounded: a project round duct size within Size match is used, otherwise the scanned size rounded to Rounding. Exact: sizes follow the scan closely (Exact settings below). Existing only: always the nearest project size, never another one.",
                "Rounded", "Rounded", "Exact", "Exact", "ExistingOnly", "Existing only"),
            new SettingDefinition(RoundDuctTab, "RoundDuctExactSizeMatchMm", "Exact: size match (mm)", "Exact mode: a project size within this of the scan is used..."),
            new SettingDefinition(RoundDuctTab, "RoundDuctExactSizeStepMm", "Exact: step (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(RoundDuctTab, "RoundDuctExactSizeStepInches", "Exact: step (in)", "The same in a project that shows Duct Size in inches (Manage > Project Units)."),
            new SettingDefinition(RoundDuctTab, "RoundDuctSizeMatchToleranceMm", "Size match (mm)", "Rounded mode: a project round duct size within this of the scanned one is used..."),
            new SettingDefinition(RoundDuctTab, "RoundDuctSizeStepMm", "Rounding (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(RoundDuctTab, "RoundDuctSizeStepInches", "Rounding (in)", "The same in a project that shows Duct Size in inches (Manage > Project Units)."),
            new SettingDefinition(RoundDuctTab, "RoundDuctStraighten", "Draw straight", "Fast, Pick to and Custom: a run sloping a little is made level, one a little off the model's X / Y is turned onto it, and one nearly in line with a round duct of the same size already drawn takes its exact axis, so the runs line up and join. On by default since 0.63.0."),
            new SettingDefinition(RoundDuctTab, "RoundDuctStraightenLevelDegrees", "Straight: level under (deg)", "A run sloping less than this is made level (this close to vertical: vertical); steeper ones keep their slope."),
            new SettingDefinition(RoundDuctTab, "RoundDuctStraightenPlanDegrees", "Straight: onto X / Y within (deg)", "A level run this close to the model's X or Y is turned onto it; a neighbour this close in direction is followed."),
            new SettingDefinition(RoundDuctTab, "RoundDuctStraightenNeighbourMm", "Straight: in line with a neighbour within (mm)", "A round duct of the same size whose axis passes this close to both ends of the new one (an end within 3 m) gives the new one its exact axis and height."),
            new SettingDefinition(RoundDuctTab, "RoundDuctStraightenMaxShiftMm", "Straight: move at most (mm)", "Straightening never moves an end farther than this from the scan; else the run stays as scanned."),

            new SettingDefinition(RectDuctTab, "RectDuctSearchRadiusMm", "Rect duct search radius (mm)", "0 = default (1200, widened to 2200 when needed)."),
            new SettingDefinition(RectDuctTab, "RectDuctFastSeedRadiusMm", "Fast: search radius at the click (mm)", "Fast Rectangular duct: the points this close to the click find it."),
            new SettingDefinition(RectDuctTab, "RectDuctFastMaxGapMm", "Fast: longest gap (mm)", "An empty stretch longer than this ends the rectangular duct (shorter ones are taken as something in front of it)."),
            new SettingDefinition(RectDuctTab, "RectDuctFastThinEndPercent", "Fast: cut thin ends (%)", "At each end, a stretch with fewer points than this share of the run is cut off (0: not)."),
            new SettingDefinition(RectDuctTab, "RectDuctFastMaxLengthMm", "Fast: maximum length each way (mm)", "The rectangular duct goes at most this far each way from the click."),
            new SettingDefinition(RectDuctTab, "RectDuctSizeMode", "Size mode",
                "Rounded: a project rectangular duct size within Size match is used, otherwise the scanned size rounded to Rounding. Exact: sizes follow the scan closely (Exact settings below). Existing only: always the nearest project size, never another one.",
                "Rounded", "Rounded", "Exact", "Exact", "ExistingOnly", "Existing only"),
            new SettingDefinition(RectDuctTab, "RectDuctExactSizeMatchMm", "Exact: size match (mm)", "Exact mode: a project size within this of the scan is used..."),
            new SettingDefinition(RectDuctTab, "RectDuctExactSizeStepMm", "Exact: step (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(RectDuctTab, "RectDuctExactSizeStepInches", "Exact: step (in)", "The same in a project that shows Duct Size in inches (Manage > Project Units)."),
            new SettingDefinition(RectDuctTab, "RectDuctSizeMatchToleranceMm", "Size match (mm)", "Rounded mode: a project rectangular duct size within this of the scanned one is used..."),
            new SettingDefinition(RectDuctTab, "RectDuctSizeStepMm", "Rounding (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(RectDuctTab, "RectDuctSizeStepInches", "Rounding (in)", "The same in a project that shows Duct Size in inches (Manage > Project Units)."),
            new SettingDefinition(RectDuctTab, "RectDuctStraighten", "Draw straight", "Fast and Pick to: a run sloping a little is made level, one a little off the model's X / Y is turned onto it, and one nearly in line with a rectangular duct of the same size already drawn takes its exact axis, so the runs line up and join. On by default."),
            new SettingDefinition(RectDuctTab, "RectDuctStraightenLevelDegrees", "Straight: level under (deg)", "A run sloping less than this is made level (this close to vertical: vertical); steeper ones keep their slope."),
            new SettingDefinition(RectDuctTab, "RectDuctStraightenPlanDegrees", "Straight: onto X / Y within (deg)", "A level run this close to the model's X or Y is turned onto it; a neighbour this close in direction is followed."),
            new SettingDefinition(RectDuctTab, "RectDuctStraightenNeighbourMm", "Straight: in line with a neighbour within (mm)", "A rectangular duct of the same size whose axis passes this close to both ends of the new one (an end within 3 m) gives the new one its exact axis and height."),
            new SettingDefinition(RectDuctTab, "RectDuctStraightenMaxShiftMm", "Straight: move at most (mm)", "Straightening never moves an end farther than this from the scan; else the run stays as scanned."),

            new SettingDefinition(CableTrayTab, "CableTraySearchRadiusMm", "Cable tray search radius (mm)", "0 = default (700, widened to 1200 when needed)."),
            new SettingDefinition(CableTrayTab, "CableTrayFastSeedRadiusMm", "Fast: search radius at the click (mm)", "Fast Cable tray: the points this close to the click find it."),
            new SettingDefinition(CableTrayTab, "CableTrayFastMaxGapMm", "Fast: longest gap (mm)", "An empty stretch longer than this ends the cable tray (shorter ones are taken as something in front of it)."),
            new SettingDefinition(CableTrayTab, "CableTrayFastThinEndPercent", "Fast: cut thin ends (%)", "At each end, a stretch with fewer points than this share of the run is cut off (0: not)."),
            new SettingDefinition(CableTrayTab, "CableTrayFastMaxLengthMm", "Fast: maximum length each way (mm)", "The cable tray goes at most this far each way from the click."),
            new SettingDefinition(CableTrayTab, "CableTraySizeMode", "Size mode",
                "Rounded: a project cable tray size within Size match is used, otherwise the scanned size rounded to Rounding. Exact: sizes follow the scan closely (Exact settings below). Existing only: always the nearest project size, never another one.",
                "Rounded", "Rounded", "Exact", "Exact", "ExistingOnly", "Existing only"),
            new SettingDefinition(CableTrayTab, "CableTrayExactSizeMatchMm", "Exact: size match (mm)", "Exact mode: a project size within this of the scan is used..."),
            new SettingDefinition(CableTrayTab, "CableTrayExactSizeStepMm", "Exact: step (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(CableTrayTab, "CableTrayExactSizeStepInches", "Exact: step (in)", "The same in a project that shows Cable Tray Size in inches (Manage > Project Units)."),
            new SettingDefinition(CableTrayTab, "CableTraySizeMatchToleranceMm", "Size match (mm)", "Rounded mode: a project cable tray size within this of the scanned one is used..."),
            new SettingDefinition(CableTrayTab, "CableTraySizeStepMm", "Rounding (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(CableTrayTab, "CableTraySizeStepInches", "Rounding (in)", "The same in a project that shows Cable Tray Size in inches (Manage > Project Units)."),
            new SettingDefinition(CableTrayTab, "CableTrayStraighten", "Draw straight", "Fast and Pick to: a run sloping a little is made level, one a little off the model's X / Y is turned onto it, and one nearly in line with a cable tray of the same size already drawn takes its exact axis, so the runs line up and join. On by default."),
            new SettingDefinition(CableTrayTab, "CableTrayAssumedHeightMm", "Height when the rails are not scanned (mm)", "A tray scanned only from below (its bottom, no rail): 0 = refused (default); otherwise it is created with this height and the message says so. Its width comes from the bottom only and can be 5-40 mm off."),
            new SettingDefinition(CableTrayTab, "CableTrayStraightenLevelDegrees", "Straight: level under (deg)", "A run sloping less than this is made level (this close to vertical: vertical); steeper ones keep their slope."),
            new SettingDefinition(CableTrayTab, "CableTrayStraightenPlanDegrees", "Straight: onto X / Y within (deg)", "A level run this close to the model's X or Y is turned onto it; a neighbour this close in direction is followed."),
            new SettingDefinition(CableTrayTab, "CableTrayStraightenNeighbourMm", "Straight: in line with a neighbour within (mm)", "A cable tray of the same size whose axis passes this close to both ends of the new one (an end within 3 m) gives the new one its exact axis and height."),
            new SettingDefinition(CableTrayTab, "CableTrayStraightenMaxShiftMm", "Straight: move at most (mm)", "Straightening never moves an end farther than this from the scan; else the run stays as scanned."),

            new SettingDefinition(ConduitTab, "ConduitSearchRadiusMm", "Conduit search radius (mm)", "0 = default (200)."),
            new SettingDefinition(ConduitTab, "CustomConduitSearchRadiusMm", "Custom Conduit: search radius (mm)", "Custom Conduit measures the points within this of the line between the two clicks."),
            new SettingDefinition(ConduitTab, "ConduitFastSeedRadiusMm", "Fast: search radius at the click (mm)", "Fast Conduit: the points this close to the click find it."),
            new SettingDefinition(ConduitTab, "ConduitFastMaxGapMm", "Fast: longest gap (mm)", "An empty stretch longer than this ends the conduit (shorter ones are taken as something in front of it)."),
            new SettingDefinition(ConduitTab, "ConduitFastThinEndPercent", "Fast: cut thin ends (%)", "At each end, a stretch with fewer points than this share of the run is cut off (0: not)."),
            new SettingDefinition(ConduitTab, "ConduitFastMaxLengthMm", "Fast: maximum length each way (mm)", "The conduit goes at most this far each way from the click."),
            new SettingDefinition(ConduitTab, "ConduitSizeMode", "Size mode",
                "Rounded: a project conduit size within Size match is used, otherwise the scanned size rounded to Rounding. Exact: sizes follow the scan closely (Exact settings below). Existing only: always the nearest project size, never another one.",
                "Rounded", "Rounded", "Exact", "Exact", "ExistingOnly", "Existing only"),
            new SettingDefinition(ConduitTab, "ConduitExactSizeMatchMm", "Exact: size match (mm)", "Exact mode: a project size within this of the scan is used..."),
            new SettingDefinition(ConduitTab, "ConduitExactSizeStepMm", "Exact: step (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(ConduitTab, "ConduitExactSizeStepInches", "Exact: step (in)", "The same in a project that shows Conduit Size in inches (Manage > Project Units)."),
            new SettingDefinition(ConduitTab, "ConduitSizeMatchToleranceMm", "Size match (mm)", "Rounded mode: a trade size whose outside diameter is within this of the scan is used..."),
            new SettingDefinition(ConduitTab, "ConduitSizeStepMm", "Rounding (mm)", "...otherwise the scanned size is rounded to this."),
            new SettingDefinition(ConduitTab, "ConduitSizeStepInches", "Rounding (in)", "The same in a project that shows Conduit Size in inches (Manage > Project Units)."),
            new SettingDefinition(ConduitTab, "ConduitStraighten", "Draw straight", "Fast, Pick to and Custom: a run sloping a little is made level, one a little off the model's X / Y is turned onto it, and one nearly in line with a conduit of the same size already drawn takes its exact axis, so the runs line up and join. On by default since 0.63.0."),
            new SettingDefinition(ConduitTab, "ConduitStraightenLevelDegrees", "Straight: level under (deg)", "A run sloping less than this is made level (this close to vertical: vertical); steeper ones keep their slope."),
            new SettingDefinition(ConduitTab, "ConduitStraightenPlanDegrees", "Straight: onto X / Y within (deg)", "A level run this close to the model's X or Y is turned onto it; a neighbour this close in direction is followed."),
            new SettingDefinition(ConduitTab, "ConduitStraightenNeighbourMm", "Straight: in line with a neighbour within (mm)", "A conduit of the same size whose axis passes this close to both ends of the new one (an end within 3 m) gives the new one its exact axis and height."),
            new SettingDefinition(ConduitTab, "ConduitStraightenMaxShiftMm", "Straight: move at most (mm)", "Straightening never moves an end farther than this from the scan; else the run stays as scanned."),

            // MEP tools (all 4 systems), Move Beam and Section 3D.
            new SettingDefinition(MepToolsTab, "TrimShiftMaxMm", "Trim MEP: move instead of tilt (mm)", "When the second run passes this close to the first one's axis (a small height difference), it is moved to it, keeping its direction, instead of being tilted. Only when its kept end is not connected to anything. 0 = always tilt."),
            new SettingDefinition(MepToolsTab, "AdjustMepStepMm", "Move MEP: step (mm)", "How far one click on an arrow moves the end of the pipe, duct, conduit or cable tray."),
            new SettingDefinition(MepToolsTab, "AdjustBeamStepMm", "Move Beam: step (mm)", "How far one click on an arrow moves an end of the beam or the whole beam. Shift + click: a tenth of it."),
            new SettingDefinition(MepToolsTab, "AdjustBeamRollDegrees", "Move Beam: roll step (deg)", "How far one click on a purple arrow turns the beam about its own axis. Shift + click: a tenth of it."),
            new SettingDefinition(MepToolsTab, "Section3DHalfDepthMm", "Section 3D: slice (± mm)", "Section 3D shows this far each side of the cut (also set in its panel)."),
            new SettingDefinition(MepToolsTab, "Section3DMarginMm", "Section 3D: margin (mm)", "The slice goes this far past the two points and above and below the element."),

            new SettingDefinition(PipeTab, "PipeFitBySectionBox", "Old Section Box mode", "Fit Pipe from the points in the 3D view's Section Box, as before two-point picking."),
            new SettingDefinition(PipeTab, "InlierToleranceMm", "Section Box: inlier tolerance (mm)", "Section Box mode only."),
            new SettingDefinition(PipeTab, "SnapAngleDegrees", "Section Box: axis snap (deg)", "Section Box mode only: an axis this close to X, Y or Z is snapped to it."),

            new SettingDefinition(BoxTab, "BoxWidthParameter", "Width parameter", "The family's parameter for the width (along the front)."),
            new SettingDefinition(BoxTab, "BoxDepthParameter", "Depth parameter", "The family's parameter for the depth."),
            new SettingDefinition(BoxTab, "BoxHeightParameter", "Height parameter", "The family's parameter for the height."),
            new SettingDefinition(BoxTab, "CylBoxDiameterParameter", "Cylindrical Box: diameter parameter", "Empty: found by name (D, Diameter; or R, Radius: half the diameter). The log lists the family's length parameters."),
            new SettingDefinition(BoxTab, "CylBoxHeightParameter", "Cylindrical Box: height parameter", "Empty: found by name (H, Height)."),
            new SettingDefinition(BoxTab, "BoxRoundStepMm", "Rounding (mm)", "Box sizes are rounded to this; 0 keeps the measurement."),
            new SettingDefinition(BoxTab, "BoxRoundStepInches", "Rounding (in)", "The same in a project that shows lengths in inches."),
            new SettingDefinition(BoxTab, "BoxSnapAngleDegrees", "Snap to X/Y (deg)", "A box within this of the model's X/Y axes is turned onto them."),
            new SettingDefinition(BoxTab, "BoxFaceMode", "Face: plane from", "Where the front's plane comes from (4 clicks on a vertical face).",
                "ScanThenClicks", "Scan, else the 4 clicks (always makes a face)", "Scan", "Scan only (a poor face is refused)", "Clicks", "The 4 clicks only"),
            new SettingDefinition(BoxTab, "BoxFaceNoiseMm", "Face: scan noise (mm)", "The face's points lie within this of its plane. Raise it on a noisy scan."),
            new SettingDefinition(BoxTab, "BoxPlaneSearchFrontMm", "Face: search in front (mm)", "The face is looked for this far in front of the clicks."),
            new SettingDefinition(BoxTab, "BoxPlaneSearchBehindMm", "Face: search behind (mm)", "And this far behind them (cables hanging in front of a panel)."),
            new SettingDefinition(BoxTab, "BoxCheckCorners", "Face: check the corners", "Each corner must have points of the face near it (a click past the edge is caught)."),
            new SettingDefinition(BoxTab, "BoxCornerRadiusMm", "Face: corner radius (mm)", "The face's points are counted this far around each corner."),
            new SettingDefinition(BoxTab, "BoxCornerMinPoints", "Face: points at a corner", "Points of the face needed near each corner."),
            new SettingDefinition(BoxTab, "BoxSnapEdges", "Face: snap edges to the scan", "The edges move onto where the scan shows them; off: they stay at the clicks."),
            new SettingDefinition(BoxTab, "BoxEdgeSearchMm", "Face: edge search (mm)", "Each edge is looked for this far either side of the click."),
            new SettingDefinition(BoxTab, "BoxFaceRelaxFactor", "Face: second try x", "When the scan does not confirm the face, it is tried again with the tolerances above times this, then the 4 clicks are used."),

            new SettingDefinition(ColumnTab, "ColumnReadRadiusMm", "Outline search radius (mm)", "Fast Column looks for the column's outline this far from the click."),
            new SettingDefinition(ColumnTab, "ColumnMaxSizeMm", "Largest column (mm)", "A side or a diameter larger than this is not a column."),
            new SettingDefinition(ColumnTab, "ColumnFaceToleranceMm", "Outline tolerance (mm)", "A point lies on the column's outline within this."),
            new SettingDefinition(ColumnTab, "ColumnReadDepthMm", "Depth read under the cut (mm)", "The points this far under the cut make the outline."),
            new SettingDefinition(ColumnTab, "ColumnVerticalGapMm", "Gap that ends the height (mm)", "Going up or down the faces, a gap this tall ends the column (a slab, a beam)."),
            new SettingDefinition(ColumnTab, "ColumnRoundStepMm", "Round sizes to (mm)", "Measured sizes are rounded to this before a type is chosen or made (5: 1247 x 1227 becomes 1245 x 1225). 0 = exact."),
            new SettingDefinition(ColumnTab, "ColumnRoundStepInches", "Round sizes to (in)", "The same in a project that shows lengths in inches; the new type is named in inches (C-16\"x24\")."),
            new SettingDefinition(ColumnTab, "ColumnSuggest", "Suggest existing types", "An existing type of the family within the tolerance below is used instead of making a new one."),
            new SettingDefinition(ColumnTab, "ColumnSuggestToleranceMm", "Suggest within (mm)", "How far an existing type's sizes may be from the measured ones to be used."),
            new SettingDefinition(ColumnTab, "ColumnDrawSnapMm", "Pick to Column: snap to points (mm)", "The drawn rectangle or circle moves onto the points within this."),

            new SettingDefinition(WallTab, "FastWallFaceToleranceMm", "Face tolerance (mm)", "A point lies on a wall face within this. Larger: rough plaster, noisy scans; smaller: tighter faces."),
            new SettingDefinition(WallTab, "FastWallMinThicknessMm", "Thinnest wall (mm)", "Two layers of points closer than this are not a wall."),
            new SettingDefinition(WallTab, "FastWallMaxLengthMm", "Fast Wall: longest follow, each way (mm)", "How far Fast Wall follows a wall each way from the click."),
            new SettingDefinition(WallTab, "FastWallVerticalGapMm", "Gap that ends the height (mm)", "Going up or down a face, a gap this tall ends the wall: a slab, a ceiling void. Smaller: stops at small gaps; larger: may reach the storey above."),
            new SettingDefinition(WallTab, "FastWallMinFaceHeightMm", "Lowest face (mm)", "A layer of points counts as a wall face only when at least this tall (skirting, table edges are lower)."),
            new SettingDefinition(WallTab, "FastWallGapReadDepthMm", "From above: depth read under the cut (mm)", "Seen from above, the points this far under the cut are used to find the faces. Larger: more points but doors and objects under the cut come in."),
            new SettingDefinition(WallTab, "FastWallClickClearanceMm", "From above: clearance around the click (mm)", "Seen from above, a layer of points this close to the click is not a face (the click should be in the empty gap)."),
            new SettingDefinition(WallTab, "FastWallFaceMinPoints", "From above: points on a face", "Seen from above, a face needs at least this many points within 10 mm. Larger: ignores sparse layers; smaller: finds faces on thin scans."),
            new SettingDefinition(WallTab, "FastWallSeedRadiusMm", "Side 3D view: points around the click (mm)", "In a 3D view from the side, the face is found from the points this close to the click."),
            new SettingDefinition(WallTab, "FastWallMaxTiltDegrees", "Side 3D view: steepest lean (deg)", "In a 3D view from the side, the face found must be this close to vertical."),
            // Fast Door.
            new SettingDefinition(WallTab, "DoorStandardWidthsMm", "Fast Door: standard widths (mm)", "Comma-separated. A measured width within the snap distance of one is shown as it (the measured value beside it)."),
            new SettingDefinition(WallTab, "DoorStandardHeightsMm", "Fast Door: standard heights (mm)", "Comma-separated, as the widths."),
            new SettingDefinition(WallTab, "DoorSnapToleranceMm", "Fast Door: snap within (mm)", "A measured door size this close to a standard one is snapped to it (0: never)."),

            new SettingDefinition(WallTab, "FastWallAskOptions", "Ask before: show the options panel", "When Fast Wall starts, a panel shows the wall type, the type name formula, base and top constraints, offsets, height, location line, structural, room bounding, joins, Comments and Mark (your last choices). Off: the last choices are used without asking."),
            new SettingDefinition(WallTab, "FastWallDefaultThicknessMm", "Thickness when one face is scanned (mm)", "Only one face of the wall in the scan: the wall gets this thickness, its face on the scanned one."),
            new SettingDefinition(WallTab, "FastWallMaxThicknessMm", "Thickest wall (mm)", "The other face is looked for up to this far behind the clicked one."),
            new SettingDefinition(WallTab, "FastWallMaxGapMm", "Gap that ends a wall (mm)", "Along the wall, this long without wall points ends it. Doors and windows are bridged when shorter."),
            new SettingDefinition(WallTab, "FastWallSnapLevelMm", "Snap to a level within (mm)", "The bottom and top of the wall go to a level this close (top constraint = that level)."),
            new SettingDefinition(WallTab, "FastWallThicknessRoundMm", "Round the thickness to (mm)", "The measured thickness is rounded to this before the wall type 'TormeTia <thickness> mm' is made or reused. 1 = exact to the millimetre (many types); 5 or 10 = fewer types. 0 = not rounded."),
            new SettingDefinition(WallTab, "FastWallThicknessRoundInches", "Round the thickness to (in)", "The same in a project that shows lengths in inches (0.125 = 1/8\"); the type is then named in feet-inches, e.g. Wall-0'-8 1/2\"."),
            new SettingDefinition(WallTab, "FastWallPointSpacingMm", "Point spacing (mm)", "Spacing of the points read from the cloud; larger is faster."),

            new SettingDefinition(SurfaceTab, "SurfaceMinPointSpacingMm", "Min point spacing (mm)", "Clicks closer than this to an earlier one (seen from above) count once."),
            new SettingDefinition(SurfaceTab, "SurfaceCheckMm", "Check (mm)", "The created topo, floor or roof must pass within this of every clicked point, or nothing is created."),
            new SettingDefinition(SurfaceTab, "FastSurfaceToleranceMm", "Fast Surface: tolerance (mm)", "Points are added until the surface passes within this of the scanned ground everywhere. Smaller: more points."),
            new SettingDefinition(SurfaceTab, "FastSurfaceMaxPoints", "Fast Surface: max points", "At most this many points inside the boundary (Revit 2022-2023 floors: 400)."),
            new SettingDefinition(SurfaceTab, "FastSurfaceCellMm", "Fast Surface: grid cell (mm)", "The scanned ground is read on this grid; also the closest spacing of two points."),
            new SettingDefinition(SurfaceTab, "FastSurfaceWindowM", "Fast Surface: largest object (m)", "Objects up to about twice this wide (cars, trees, cabinets) are left out of the ground."),
            new SettingDefinition(SurfaceTab, "FastSurfaceSlope", "Fast Surface: steepest ground", "Rise over run (0.15 = 15 %). Steeper ground is taken for an object; raise it for steep slopes."),
            new SettingDefinition(SurfaceTab, "FastSurfaceThresholdMm", "Fast Surface: ground band (mm)", "A scanned point within this of the ground found is ground (more on slopes)."),
            new SettingDefinition(SurfaceTab, "FastSurfaceReadSpacingMm", "Fast Surface: read spacing (mm)", "Spacing of the scan's points read; large areas read wider so it stays fast."),
            new SettingDefinition(SurfaceTab, "FastSurfaceFloorBandMm", "Fast Surface: floor search band (mm)", "Floors: the scan is read this far above and below the floor as drawn. Draw the floor near the scanned floor."),
            new SettingDefinition(SurfaceTab, "FastSurfaceEdgeClearanceMm", "Fast Surface: edge clearance (mm)", "No point inside closer than this to the boundary or an opening."),
            new SettingDefinition(SurfaceTab, "FastSurfaceSlopeBandM", "Fast Surface: band per slope (m)", "On slopes the ground band grows by this much per unit of slope (0.5 m: 75 mm more on a 15 % slope)."),
            new SettingDefinition(SurfaceTab, "FastSurfaceNoiseBandMm", "Fast Surface: noise band (mm)", "A cell's ground is its lowest point with two more within this above it; single stray points below are ignored."),
            new SettingDefinition(SurfaceTab, "FastSurfaceLowOutlierMm", "Fast Surface: reflection depth (mm)", "A cell this far below the cells around it is a reflection (water, glass), not ground."),
            new SettingDefinition(SurfaceTab, "FastSurfaceMarginM", "Fast Surface: margin around (m)", "The scan is also read this far outside the boundary, so objects at the edge are seen whole."),

            new SettingDefinition(GeneralTab, "FilterCopyOffsetMm", "Filter Point: copy offset (mm)", "Hide needs copies of the point cloud, and Revit refuses an exact duplicate: each copy is moved up by this much times its number (0.05 mm is far below the scan's noise)."),

            new SettingDefinition(PythonTab, "UsePythonPipeEngine", "Fit pipes with Python", "Use the Python engine (1-3 s per fit) instead of the add-in's own detector (tens of ms)."),
            new SettingDefinition(PythonTab, "PipeConfigFile", "Pipe config file", "Optional YAML file with engine parameters for pipe fitting."),
            new SettingDefinition(PythonTab, "EngineExecutable", "Engine executable", "Empty: the bundled engine."),
            new SettingDefinition(PythonTab, "EngineArguments", "Engine arguments", ""),
            new SettingDefinition(PythonTab, "EngineWorkingDirectory", "Engine working folder", ""),

            new SettingDefinition(RememberedTab, "LastPipeTypeName", "Pipe type", "The last choices of the dialogs, selected first next time."),
            new SettingDefinition(RememberedTab, "LastSystemTypeName", "Piping system", ""),
            new SettingDefinition(RememberedTab, "LastBoxFamilyName", "Box family", ""),
            new SettingDefinition(RememberedTab, "LastCylBoxFamilyName", "Cylindrical Box family", ""),
            new SettingDefinition(RememberedTab, "BoxUseCategory", "Box: own category", "Fit Box's dialog: the Category tick and the category chosen."),
            new SettingDefinition(RememberedTab, "BoxCategory", "Box: category", ""),
            new SettingDefinition(RememberedTab, "BoxUseName", "Box: own family name", "Fit Box's dialog: the Family name tick and the name typed."),
            new SettingDefinition(RememberedTab, "BoxFamilyName", "Box: family name", ""),
            new SettingDefinition(RememberedTab, "CylBoxUseCategory", "Cylindrical Box: own category", "Cylindrical Box's dialog: the Category tick and the category chosen."),
            new SettingDefinition(RememberedTab, "CylBoxCategory", "Cylindrical Box: category", ""),
            new SettingDefinition(RememberedTab, "CylBoxUseName", "Cylindrical Box: own family name", "Cylindrical Box's dialog: the Family name tick and the name typed."),
            new SettingDefinition(RememberedTab, "CylBoxFamilyName", "Cylindrical Box: family name", ""),
            // Fast Wall.
            new SettingDefinition(RememberedTab, "FastWallTypeMode", "Fast Wall: type mode", "Exact (a type of the measured thickness), Fixed (the type as it is) or Pattern (follow the chosen type's naming)."),
            new SettingDefinition(RememberedTab, "FastWallSourceType", "Fast Wall: wall type", "Empty = the project's default wall type."),
            new SettingDefinition(RememberedTab, "FastWallNamePrefix", "Fast Wall: type name: name (fixed)", "A new type's name = name + thickness + unit, joined by the separator: Wall-200-mm."),
            new SettingDefinition(RememberedTab, "FastWallNameSeparator", "Fast Wall: type name: separator after the name", "Any text; empty = joined. A space is kept as {space}."),
            new SettingDefinition(RememberedTab, "FastWallNameUnitSeparator", "Fast Wall: type name: separator before the unit", "Any text; empty = joined; {space} = a space (DSA-143_mm)."),
            new SettingDefinition(RememberedTab, "FastWallNameUnit", "Fast Wall: type name: unit", "mm, cm or m: the thickness is written in it."),
            new SettingDefinition(RememberedTab, "FastWallNameShowUnit", "Fast Wall: type name: write the unit", "Off: Wall-200."),
            new SettingDefinition(RememberedTab, "FastWallBaseLevel", "Fast Wall: Base Constraint", "Empty = the current level."),
            new SettingDefinition(RememberedTab, "FastWallBaseOffsetMm", "Fast Wall: Base Offset (mm)", ""),
            new SettingDefinition(RememberedTab, "FastWallBaseOffsetFromScan", "Fast Wall: Base Offset from the scan", "On: the wall's bottom on the scan (within the level snap: 0)."),
            new SettingDefinition(RememberedTab, "FastWallTopOffsetFromScan", "Fast Wall: Top Offset from the scan", "On: the wall's top on the scan (within the level snap: 0)."),
            new SettingDefinition(RememberedTab, "FastWallTopLevel", "Fast Wall: Top Constraint", "Empty = the level above; Unconnected; or a level name."),
            new SettingDefinition(RememberedTab, "FastWallTopOffsetMm", "Fast Wall: Top Offset (mm)", ""),
            new SettingDefinition(RememberedTab, "FastWallHeightMm", "Fast Wall: Unconnected Height (mm)", "0 = the scanned height."),
            new SettingDefinition(RememberedTab, "FastWallLocationLine", "Fast Wall: Location Line", "WallCenterline, CoreCenterline, FinishFaceExterior, FinishFaceInterior, CoreExterior, CoreInterior."),
            new SettingDefinition(RememberedTab, "FastWallStructural", "Fast Wall: Structural", ""),
            new SettingDefinition(RememberedTab, "FastWallRoomBounding", "Fast Wall: Room Bounding", ""),
            new SettingDefinition(RememberedTab, "FastWallJoinEnds", "Fast Wall: allow joins at the ends", ""),
            new SettingDefinition(RememberedTab, "FastWallComments", "Fast Wall: Comments", ""),
            new SettingDefinition(RememberedTab, "FastWallMark", "Fast Wall: Mark", ""),
            // Fast Column.
            new SettingDefinition(RememberedTab, "ColumnFamily", "Columns: Family", "Set in the column panel."),
            new SettingDefinition(RememberedTab, "ColumnWidthParam", "Columns: width (b) / diameter parameter", "Set in the column panel."),
            new SettingDefinition(RememberedTab, "ColumnDepthParam", "Columns: depth (h) parameter", "Set in the column panel ('-': a round family)."),
            new SettingDefinition(RememberedTab, "ColumnCategory", "Columns: Category", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnNamePrefix", "Columns: NamePrefix", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnNameSeparator", "Columns: NameSeparator", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnNameUnitSeparator", "Columns: NameUnitSeparator", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnNameUnit", "Columns: NameUnit", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnNameShowUnit", "Columns: NameShowUnit", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnBaseLevel", "Columns: BaseLevel", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnBaseFromScan", "Columns: BaseFromScan", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnBaseOffsetMm", "Columns: BaseOffsetMm", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnTopLevel", "Columns: TopLevel", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnTopFromScan", "Columns: TopFromScan", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "ColumnTopOffsetMm", "Columns: TopOffsetMm", "Set in the column tools' panel."),
            new SettingDefinition(RememberedTab, "MepRunPanelPinned", "Run options panel pinned", "Set with the pin on the panel: it stays open after the tool ends."),

            // Section 3D.
            new SettingDefinition(RememberedTab, "Section3DPlane", "Section 3D: cut", "0, 1: the two vertical cuts of the element; 2: the level cut. Set in Section 3D's panel."),
            new SettingDefinition(RememberedTab, "Section3DTurnView", "Section 3D: turn the view", "Set in Section 3D's panel."),

            // Colour tools (their panels' memory).
            new SettingDefinition(RememberedTab, "ColorGroupBy", "Colors: group by", "Family or Type, set in Color by Filter's panel."),
            new SettingDefinition(RememberedTab, "ColorFilterPrefix", "Colors: filter name prefix", "Typed in Color by Filter's panel."),
            new SettingDefinition(RememberedTab, "ColorFilterStyle", "Colors: filter style", "The last colour style of Color by Filter."),
            new SettingDefinition(RememberedTab, "ColorCategoryStyle", "Colors: category style", "The last colour style of Color by Category."),
            new SettingDefinition(RememberedTab, "ColorCategoryEach", "Colors: each category its own colour", "Set in Color by Category's panel."),
            // Pick to Surface.
            new SettingDefinition(RememberedTab, "LastSurfaceKind", "Pick to Surface: kind", "Topo, Floor or Roof."),
            new SettingDefinition(RememberedTab, "LastSurfaceFloorType", "Pick to Surface: floor type", ""),
            new SettingDefinition(RememberedTab, "LastSurfaceRoofType", "Pick to Surface: roof type", ""),
            new SettingDefinition(RememberedTab, "LastSurfaceTopoType", "Pick to Surface: topo type", ""),
            new SettingDefinition(RememberedTab, "SkippedUpdateVersion", "Update: skipped version", "No dialog for this version; clear it to be told again."),
            // Transfer Family.
            new SettingDefinition(RememberedTab, "LastTransferFamilyName", "Transfer Family: name", "Offered again next time."),
            new SettingDefinition(RememberedTab, "LastTransferFamilyCategory", "Transfer Family: category", ""),
            new SettingDefinition(RememberedTab, "LastTransferTemplate", "Transfer Family: family template", "The Generic Model template (.rft) picked when none was found by its English name; empty: asked again."),
            new SettingDefinition(RememberedTab, "TransferDeleteInPlace", "Transfer Family: delete the in-place element", "The choice last made in the dialog."),
        };

        // The settings shown without "Show all settings".
        private static readonly HashSet<string> CoreSettings = new HashSet<string>
        {
            "UnitsMode", "ChooseMepOptions", "CheckForUpdates",
            "PipeSizeMode", "PipeStraighten", "PipeSizeRoundStepMm", "PipeSizeRoundStepInches", "PipeSizeStepMm", "PipeSizeStepInches",
            "RoundDuctSizeMode", "RoundDuctSizeStepMm", "RoundDuctSizeStepInches", "RoundDuctStraighten",
            "RectDuctSizeMode", "RectDuctSizeStepMm", "RectDuctSizeStepInches", "RectDuctStraighten",
            "CableTraySizeMode", "CableTrayAssumedHeightMm", "CableTraySizeStepMm", "CableTraySizeStepInches", "CableTrayStraighten",
            "ConduitSizeMode", "ConduitSizeStepMm", "ConduitSizeStepInches", "ConduitStraighten",
            "AdjustMepStepMm", "AdjustBeamStepMm", "AdjustBeamRollDegrees",
            "BoxRoundStepMm", "BoxRoundStepInches",
            "ColumnRoundStepMm", "ColumnRoundStepInches", "ColumnSuggest", "ColumnSuggestToleranceMm",
            "FastWallAskOptions", "FastWallDefaultThicknessMm", "FastWallMaxThicknessMm", "FastWallThicknessRoundMm", "FastWallThicknessRoundInches",
            "FastSurfaceToleranceMm", "SurfaceCheckMm"
        };

        /// <summary>
        /// Private, so the dialog is opened only through ShowSettings or ShowFromWindow, which load
        /// FitSettings from disk first. The order of building matters: BuildTab fills editors,
        /// labels and rowElements, and both the first ShowValues and the UnitsMode hook need those
        /// maps filled.
        /// </summary>
        private SettingsWindow2(FitSettings settings, Document document)
        {
            this.settings = settings;
            this.document = document;
            // Captured before anything in the dialog can change the mode. OnClosed uses this value
            // to undo a units switch when the user cancels.
            originalUnitsMode = LengthUnits.UnitMode();
            Title = "TormeTia - Settings";
            Width = 860;
            Height = 600;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            // Only public instance properties that can be both read and written, and are string,
            // double, int or bool, can get a row. A property of any other type is left out of the
            // dialog entirely, in every tab.
            List<PropertyInfo> properties = typeof(FitSettings)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(IsEditable)
                .ToList();
            // The groups come from Definitions with duplicates removed, taken in the order of
            // first appearance, so the tab order follows the table. Other is always appended last.
            List<string> groups = Definitions.Select(d => d.Group).Distinct().ToList();
            groups.Add(OtherTab);

            // The tabs are stacked down the left side. The tab control is added to the root as its
            // last child, so it fills the space that the docked bars leave.
            TabControl tabControl = new TabControl
            {
                Margin = new Thickness(12, 12, 12, 0),
                TabStripPlacement = Dock.Left
            };

            foreach (string group in groups)
            {
                // The rows of this group, paired with the definition that supplies each row's
                // label, description and choices.
                List<KeyValuePair<PropertyInfo, SettingDefinition>> rows = new List<KeyValuePair<PropertyInfo, SettingDefinition>>();
                if (group == OtherTab)
                {
                    foreach (PropertyInfo property in properties.Where(IsExposed))
                        rows.Add(new KeyValuePair<PropertyInfo, SettingDefinition>(property, new SettingDefinition(OtherTab, property.Name, property.Name, "")));
                }
                else
                {
                    foreach (SettingDefinition definition in Definitions.Where(d => d.Group == group))
                    {
                        // Matches by exact, case-sensitive name among the editable properties. A
                        // key of a read-only property, or of an unsupported type, finds nothing
                        // here and its definition is skipped.
                        PropertyInfo property = properties.FirstOrDefault(p => p.Name == definition.Key);
                        if (property != null)
                            rows.Add(new KeyValuePair<PropertyInfo, SettingDefinition>(property, definition));
                    }
                }

                // A group left without rows gets no tab, so for example an Other group with
                // nothing in it is never shown.
                if (rows.Count > 0)
                {
                    TabItem tab = new TabItem
                    {
                        Header = group,
                        Content = BuildTab(rows),
                        Padding = new Thickness(10, 6, 16, 6),
                        MinWidth = 150
                    };
                    // Keeps the properties of this tab so that UpdateVisibility can later decide
                    // whether the tab has any visible row.
                    tabProperties[tab] = rows.Select(r => r.Key).ToList();
                    tabControl.Items.Add(tab);
                }
            }

            // The LorreNia tab is optional. If it cannot be built, the error is logged and the
            // dialog opens without it. lorreNiaPanel and lorreNiaTab then stay null, and every
            // later use checks for that.
            try
            {
                lorreNiaPanel = new Accounts.SettingsPanel();
                lorreNiaTab = new TabItem
                {
                    Header = "LorreNia",
                    Content = lorreNiaPanel.RootView(),
                    Padding = new Thickness(10, 6, 16, 6),
                    MinWidth = 150
                };
                // Added after all the settings tabs, so it comes last in the strip. It is never
                // entered in tabProperties.
                tabControl.Items.Add(lorreNiaTab);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "LorreNia settings tab");
            }

            // This button only shares the cancel style. Its handler checks the values and saves
            // them before it opens the file.
            Button openFileButton = ButtonStyles.CreateCancelButton("Open settings.xml");
            openFileButton.Margin = new Thickness(0);
            openFileButton.Click += OnOpenFileClick;
            Button restoreButton = ButtonStyles.CreateCancelButton("Restore defaults");
            restoreButton.Click += OnRestoreDefaultsClick;
            Button saveButton = ButtonStyles.CreateDefaultButton("Save");
            // IsDefault makes Enter trigger Save. IsCancel lets Escape or the Cancel button close
            // the modal dialog with a false result, which OnClosed treats as not saved.
            saveButton.IsDefault = true;
            saveButton.Click += OnSaveClick;
            Button cancelButton = ButtonStyles.CreateCancelButton("Cancel");
            cancelButton.IsCancel = true;

            // With LastChildFill off, the last button added (Save) keeps its own size instead of
            // stretching over the space in the middle.
            DockPanel buttonBar = new DockPanel
            {
                Margin = new Thickness(12, 12, 12, 14),
                LastChildFill = false
            };
            DockPanel.SetDock(openFileButton, Dock.Left);
            DockPanel.SetDock(restoreButton, Dock.Left);
            DockPanel.SetDock(showAllCheckBox, Dock.Left);
            buttonBar.Children.Add(openFileButton);
            buttonBar.Children.Add(restoreButton);
            buttonBar.Children.Add(showAllCheckBox);
            showAllCheckBox.Click += OnShowAllClick;
            // Right-docked children fill inward from the right edge in the order they are added,
            // so Cancel sits at the far right and Save just to its left.
            foreach (Button button in new[] { cancelButton, saveButton })
            {
                DockPanel.SetDock(button, Dock.Right);
                buttonBar.Children.Add(button);
            }

            TextBlock trademark = new TextBlock
            {
                Text = "Autodesk and Revit are registered trademarks of Autodesk, Inc. TormeTia is not affiliated with, endorsed by or sponsored by Autodesk, Inc.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = Brushes.Gray,
                Margin = new Thickness(14, 0, 14, 10)
            };
            // Bottom-docked children stack upward in the order they are added: the trademark note
            // at the very bottom, then the button bar above it. The intro text is docked on top,
            // and the tab control, added last, fills the rest.
            DockPanel root = new DockPanel();
            DockPanel.SetDock(trademark, Dock.Bottom);
            root.Children.Add(trademark);
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            root.Children.Add(buttonBar);

            tabs = tabControl;
            introText = new TextBlock
            {
                Text = "The settings that change the results most. Tick \"Show all settings\" below for every other one.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(14, 10, 14, 0)
            };
            DockPanel.SetDock(introText, Dock.Top);
            root.Children.Add(introText);
            root.Children.Add(tabControl);
            Content = root;

            // First fill, including the remembered choices. It also calls UpdateVisibility, which
            // applies the core-only view because the Show-all box starts unticked.
            ShowValues(this.settings, true);

            // The handler is attached only after the first fill, so setting the combo in
            // ShowValues does not count as a user change. When no editor is named UnitsMode, no
            // hook is made.
            PropertyInfo unitsProperty = editors.Keys.FirstOrDefault(p => p.Name == "UnitsMode");
            if (unitsProperty != null)
            {
                // The as-cast skips the hook when the UnitsMode editor is not a ComboBox, which
                // happens only if its definition has no choices or the property is bool.
                ComboBox unitsCombo = editors[unitsProperty] as ComboBox;
                if (unitsCombo != null)
                    unitsCombo.SelectionChanged += (sender, e) => OnUnitsChanged(unitsCombo, e);
            }
            Closed += OnClosed;
        }

        /// <summary>
        /// Opens the dialog modally over a native owner window given by its handle, editing
        /// settings freshly loaded from disk. ShowDialog yields true only when Save or Open
        /// settings.xml set DialogResult. Cancel, Escape or the close box give false, and only the
        /// true case is logged, naming the unit mode then in force.
        /// </summary>
        public static void ShowSettings(nint owner, Document document = null)
        {
            SettingsWindow2 window = new SettingsWindow2(FitSettings.Load(), document);
            // Setting the native owner gives CenterOwner a window to centre on and keeps the
            // dialog tied to that window.
            new WindowInteropHelper(window).Owner = owner;
            if (window.ShowDialog().GetValueOrDefault())
                Log.Info("Settings saved from the Settings dialog (units " + LengthUnits.UnitMode() + ")");
        }

        /// <summary>
        /// Opens the dialog over a WPF window with a null document, so every length goes through
        /// LengthUnits without a document. It returns whether the dialog ended with a true result.
        /// </summary>
        public static bool ShowFromWindow(Window owner)
        {
            SettingsWindow2 window = new SettingsWindow2(FitSettings.Load(), null);
            // A null or hidden owner is not used, and the dialog then centres on the screen.
            // Topmost is copied so that a topmost owner does not cover its own dialog.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.Topmost = owner.Topmost;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // When the dialog is opened from a LorreNia window, it starts on the LorreNia tab if
            // that tab was built.
            if (window.lorreNiaTab != null)
                window.tabs.SelectedItem = window.lorreNiaTab;
            bool saved = window.ShowDialog().GetValueOrDefault();
            if (saved)
                Log.Info("Settings saved from a LorreNia window's gear");
            return saved;
        }

        // A new unit mode: the typed values are kept, then shown again in the new units.
        private void OnUnitsChanged(ComboBox unitsCombo, SelectionChangedEventArgs e)
        {
            // RemovedItems is empty when the combo goes from no selection to a selection, which is
            // not a change of mode. The changingUnits flag ignores the events raised by the code
            // below.
            if (changingUnits || e.RemovedItems.Count == 0)
                return;
            // The Tag holds the stored value of the choice (for example "Metric"), not the text
            // shown in the list.
            string mode = (string)((ComboBoxItem)unitsCombo.SelectedItem).Tag;
            changingUnits = true;
            try
            {
                // The boxes are read in the old units, before the mode changes. ReadValues writes
                // all of them into settings, including the new UnitsMode from this combo. If a box
                // is invalid, ReadValues has already shown its message and changed nothing, and
                // the old item is selected again so the combo matches the unchanged mode.
                if (!ReadValues())
                {
                    unitsCombo.SelectedItem = e.RemovedItems[0];
                    return;
                }
                // Switches the mode of LengthUnits at once, long before any Save. That is why
                // OnClosed has to restore originalUnitsMode when the dialog is cancelled.
                LengthUnits.UnitMode(LengthUnits.NormalizeUnitMode(mode));
                // Shows every length again in the new units and records the new shown texts. A
                // length the user never touches therefore still saves its exact stored value. The
                // Last... choices are shown as well, because settings already holds them.
                ShowValues(settings, true);
            }
            finally
            {
                changingUnits = false;
            }
        }

        // Millimetres per stored unit of a length setting; 0 for a setting that is not a length.
        private static double LengthFactor(PropertyInfo property)
        {
            // A length must be a double. An int or string setting is never converted, even when
            // its name ends in Mm.
            if (property.PropertyType != typeof(double))
                return 0;
            string name = property.Name;
            // A name ending in Mm is stored in millimetres, factor 1. A name ending in Inches is
            // stored in inches: a value of 0.5 means 0.5 × 25.4 = 12.7 mm.
            if (name.EndsWith("Mm", StringComparison.Ordinal))
                return 1;
            if (name.EndsWith("Inches", StringComparison.Ordinal))
                return 25.4;
            // A capital M after a lowercase letter marks metres. For example, FastSurfaceWindowM
            // at 0.5 means 0.5 × 1000 = 500 mm. The length test keeps the index valid and excludes
            // a bare "M". The lowercase test excludes a name whose last two letters are both
            // capitals.
            if (name.Length > 2 && name.EndsWith("M", StringComparison.Ordinal) && char.IsLower(name[name.Length - 2]))
                return 1000;
            return 0;
        }

        // Of a setting kept in both mm and inches, only the one of the current units is shown.
        private bool IsShownForUnits(PropertyInfo property)
        {
            // The units come from the document's display units, which can be the project's own
            // units in Auto mode. document is null when the dialog is opened from a LorreNia
            // window.
            bool imperial = LengthUnits.IsImperial(document);
            string name = property.Name;
            // An Inches setting whose Mm twin has a row shows only in imperial units. For example,
            // if both PipeSizeStepMm and PipeSizeStepInches have rows, exactly one of the two is
            // shown at a time. This searches editors, so it is meaningful only once every tab is
            // built.
            if (name.EndsWith("Inches", StringComparison.Ordinal)
                && editors.Keys.Any(p => p.Name == name.Substring(0, name.Length - 6) + "Mm"))
                return imperial;
            // An Mm setting is hidden only when the units are imperial and its Inches twin has a
            // row. Any other setting, including an Mm or Inches setting whose twin has no row, is
            // shown in both unit systems.
            return !name.EndsWith("Mm", StringComparison.Ordinal)
                || !editors.Keys.Any(p => p.Name == name.Substring(0, name.Length - 2) + "Inches")
                || !imperial;
        }

        /// <summary>
        /// A non-length keeps its title. A length gets the display unit in brackets: the first of
        /// (mm), (in) or (m) found in the title is replaced, so "Rounding (in)" and "Rounding (mm)"
        /// both name the current unit. A title with none of these suffixes, such as an Other-tab
        /// property name, has the unit appended.
        /// </summary>
        private string LabelFor(SettingDefinition definition, PropertyInfo property)
        {
            if (LengthFactor(property) == 0)
                return definition.Title;
            string unit = LengthUnits.UnitLabel(document);
            foreach (string suffix in new[] { "(mm)", "(in)", "(m)" })
            {
                if (definition.Title.Contains(suffix))
                    return definition.Title.Replace(suffix, "(" + unit + ")");
            }
            return definition.Title + " (" + unit + ")";
        }

        private static bool IsSupportedType(Type type)
        {
            return type == typeof(string) || type == typeof(double) || type == typeof(int) || type == typeof(bool);
        }

        /// <summary>
        /// Both accessors are needed because ShowValues reads the property and ReadValues writes
        /// it.
        /// </summary>
        private static bool IsEditable(PropertyInfo property)
        {
            return property.CanRead && property.CanWrite && IsSupportedType(property.PropertyType);
        }

        private static bool IsExposed(PropertyInfo property)
        {
            // Decides membership of the Other tab only: the property is named by no definition and
            // is not listed in HiddenSettings.
            return Definitions.All(d => d.Key != property.Name) && !HiddenSettings.Contains(property.Name);
        }

        /// <summary>
        /// Lays out one tab as a two-column grid inside a ScrollViewer: labels on the left, and
        /// editors with their descriptions on the right. As a side effect it registers each row's
        /// editor, label and elements in the instance maps, which ShowValues, ReadValues and
        /// UpdateVisibility all read.
        /// </summary>
        private FrameworkElement BuildTab(List<KeyValuePair<PropertyInfo, SettingDefinition>> rows)
        {
            Grid grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            // The label column has a fixed width of 230 pixels, so labels line up across rows. The
            // editor column takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            int row = 0;
            foreach (KeyValuePair<PropertyInfo, SettingDefinition> entry in rows)
            {
                PropertyInfo property = entry.Key;
                SettingDefinition definition = entry.Value;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock label = new TextBlock
                {
                    Text = definition.Title,
                    Foreground = ButtonStyles.TextBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = property.Name,
                    Margin = new Thickness(0, 6, 8, 0)
                };

                FrameworkElement editor;
                // The bool test comes first, so a bool property always gets a CheckBox even if its
                // definition lists choices.
                if (property.PropertyType == typeof(bool))
                {
                    editor = new CheckBox
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0)
                    };
                }
                else if (definition.Choices.Length != 0)
                {
                    ComboBox combo = new ComboBox
                    {
                        Height = 26,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 0)
                    };
                    // The choices are read as pairs of stored value and shown text, so "Auto",
                    // "Auto (the project's units)" becomes one item. An unpaired last element is
                    // ignored.
                    for (int i = 0; i + 1 < definition.Choices.Length; i += 2)
                        combo.Items.Add(new ComboBoxItem { Tag = definition.Choices[i], Content = definition.Choices[i + 1] });
                    editor = combo;
                }
                else
                {
                    // A TextBox serves string, double and int properties. The type decides how
                    // ShowValues formats the text and how ReadValues checks it.
                    editor = new TextBox
                    {
                        Height = 26,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 0)
                    };
                }

                // These three maps are keyed by property, so a property has one row. If two
                // definitions named the same key, the later row would replace the earlier one in
                // these maps.
                editors[property] = editor;
                labels[property] = label;
                rowElements[property] = new List<FrameworkElement> { label, editor };
                Grid.SetRow(label, row);
                Grid.SetRow(editor, row);
                Grid.SetColumn(editor, 1);
                grid.Children.Add(label);
                grid.Children.Add(editor);
                row++;

                // The description goes on its own row, in the editor column only, directly under
                // the editor. It joins rowElements so that it hides along with its row.
                if (!string.IsNullOrEmpty(definition.Description))
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    TextBlock description = new TextBlock
                    {
                        Text = definition.Description,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 11.5,
                        Foreground = Brushes.DimGray,
                        Margin = new Thickness(0, 2, 0, 4)
                    };
                    Grid.SetRow(description, row);
                    Grid.SetColumn(description, 1);
                    grid.Children.Add(description);
                    rowElements[property].Add(description);
                    row++;
                }
            }
            // The ScrollViewer lets a long tab, such as Remembered choices, scroll vertically
            // within the fixed window height.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = grid
            };
        }

        // Fills the controls from source; the remembered "Last..." choices only when includeRemembered.
        private void ShowValues(FitSettings source, bool includeRemembered)
        {
            foreach (KeyValuePair<PropertyInfo, FrameworkElement> entry in editors)
            {
                // Restore defaults passes false, so properties whose names start with Last keep
                // what their editors show. Only this prefix is tested: other entries of the
                // Remembered tab are filled from source either way.
                if (!includeRemembered && entry.Key.Name.StartsWith("Last", StringComparison.Ordinal))
                    continue;
                object value = entry.Key.GetValue(source);
                if (entry.Value is CheckBox check)
                {
                    // The cast holds because BuildTab makes a CheckBox only for bool properties.
                    check.IsChecked = (bool)value;
                    continue;
                }
                if (entry.Value is ComboBox combo)
                {
                    // The first choice is selected first, so a stored value that matches no Tag
                    // falls back to it. Matching ignores case, so a stored "metric" selects the
                    // Metric item.
                    combo.SelectedIndex = 0;
                    foreach (ComboBoxItem item in combo.Items)
                    {
                        if (string.Equals((string)item.Tag, (string)value, StringComparison.OrdinalIgnoreCase))
                            combo.SelectedItem = item;
                    }
                    continue;
                }

                // A stored length is turned into millimetres and formatted in the display units.
                // For example, an Inches setting of 0.5 reaches FormatDisplay as 12.7 mm.
                double factor = LengthFactor(entry.Key);
                string text;
                // Non-length doubles use up to four decimals with invariant culture: 0.15 shows as
                // "0.15" and 1.23456 as "1.2346". An int shows as a whole number, and a null
                // string shows as an empty box.
                if (factor > 0)
                    text = LengthUnits.FormatDisplay(document, (double)value * factor);
                else if (value is double number)
                    text = number.ToString("0.####", CultureInfo.InvariantCulture);
                else if (value is int whole)
                    text = whole.ToString(CultureInfo.InvariantCulture);
                else
                    text = (string)value ?? "";
                ((TextBox)entry.Value).Text = text;
                // The text exactly as shown is remembered, with the value it came from. ReadValues
                // compares the box with it to tell an unedited length from one the user typed.
                shownTexts[entry.Key] = text;
                // Keeps the unrounded value that was formatted. ReadValues uses it when the box
                // text is still exactly as shown.
                shownValues[entry.Key] = value;
            }
            // Run after every fill, because the labels and rows depend on the unit mode, which may
            // have just changed.
            UpdateVisibility();
        }

        /// <summary>
        /// Recomputes the visibility of every row and tab, and rewrites every label with the
        /// current unit. It is called after every fill and whenever Show all is clicked.
        /// </summary>
        private void UpdateVisibility()
        {
            bool showAll = showAllCheckBox.IsChecked.GetValueOrDefault();
            foreach (KeyValuePair<PropertyInfo, List<FrameworkElement>> entry in rowElements)
            {
                // A row is visible only when it fits the current units and, unless Show all is
                // ticked, is one of the CoreSettings.
                bool visible = IsShownForUnits(entry.Key) && (showAll || CoreSettings.Contains(entry.Key.Name));
                foreach (FrameworkElement element in entry.Value)
                    element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Finds the row's definition again to rebuild its label. An Other-tab row falls
                // back to a definition titled with its property name, the same one it was built
                // from.
                SettingDefinition definition = Definitions.FirstOrDefault(d => d.Key == entry.Key.Name)
                    ?? new SettingDefinition(OtherTab, entry.Key.Name, entry.Key.Name, "");
                // Rewritten on every call, so after a units switch the labels name the new unit.
                labels[entry.Key].Text = LabelFor(definition, entry.Key);
            }
            // A tab stays visible when at least one of its rows is. This must follow the row loop
            // above, since IsRowVisible reads the visibilities just set.
            foreach (KeyValuePair<TabItem, List<PropertyInfo>> tab in tabProperties)
                tab.Key.Visibility = tab.Value.Any(IsRowVisible) ? Visibility.Visible : Visibility.Collapsed;
            // The intro text speaks of the short view, so it is hidden when every setting is
            // shown.
            if (introText != null)
                introText.Visibility = showAll ? Visibility.Collapsed : Visibility.Visible;
            if (tabs != null)
            {
                TabItem selected = tabs.SelectedItem as TabItem;
                // If the selected tab was just hidden, the first visible tab is selected instead.
                // It is null when no tab is visible. The LorreNia tab is never picked here,
                // because only tabProperties is searched.
                if (selected == null || selected.Visibility != Visibility.Visible)
                    tabs.SelectedItem = tabProperties.Keys.FirstOrDefault(t => t.Visibility == Visibility.Visible);
            }
        }

        // Checks every control and only then writes them all into settings.
        private bool ReadValues()
        {
            // Values are gathered here first and written to settings only after every editor has
            // passed. The first rejected box stops the read, so a failure leaves settings as it
            // was.
            Dictionary<PropertyInfo, object> values = new Dictionary<PropertyInfo, object>();
            foreach (KeyValuePair<PropertyInfo, FrameworkElement> entry in editors)
            {
                PropertyInfo property = entry.Key;
                if (entry.Value is CheckBox check)
                {
                    // An unticked box, or one in the indeterminate state, counts as false.
                    values[property] = check.IsChecked.GetValueOrDefault();
                    continue;
                }
                if (entry.Value is ComboBox combo)
                {
                    // Combos are built only for definitions with choices, so the stored value is
                    // the selected item's Tag string.
                    values[property] = (string)((ComboBoxItem)combo.SelectedItem).Tag;
                    continue;
                }

                TextBox box = (TextBox)entry.Value;
                if (property.PropertyType == typeof(string))
                {
                    // Strings are trimmed, so a box holding only spaces stores an empty string.
                    values[property] = box.Text.Trim();
                    continue;
                }

                double factor = LengthFactor(property);
                if (factor > 0)
                {
                    string shown;
                    // An unedited length keeps the value it was shown from exactly. Parsing the formatted
                    // text back could round it, for example to the nearest fraction of an inch in
                    // imperial units.
                    if (shownTexts.TryGetValue(property, out shown) && shown == box.Text)
                    {
                        values[property] = shownValues[property];
                    }
                    else
                    {
                        double millimetres;
                        // An unparsable text, or a negative length, is refused with the
                        // unit-adjusted label. Zero is accepted, which matters for settings where
                        // 0 means a default or turns a feature off.
                        if (!LengthUnits.TryParseDisplay(document, box.Text, out millimetres) || millimetres < 0)
                        {
                            MessageBox.Show(this,
                                string.Format("'{0}' must be a length of 0 or more{1}.", labels[property].Text,
                                    LengthUnits.IsImperial(document) ? ", e.g. 1/8\" or 0'-1 1/2\"" : ""),
                                Title);
                            FocusBox(box);
                            return false;
                        }
                        // Millimetres go back into the property's own unit. For example, 3.175 mm
                        // typed for an Inches setting stores 3.175 / 25.4 = 0.125, and 500 mm for
                        // a setting ending in M stores 0.5.
                        values[property] = millimetres / factor;
                    }
                }
                else
                {
                    double number;
                    // A plain number must parse and be 0 or more. For an int property it must also
                    // be whole: "3" and "3.0" pass, while "2.5" is refused.
                    if (!DialogHelpers.TryParseDecimal(box.Text, out number) || number < 0
                        || property.PropertyType == typeof(int) && number != Math.Floor(number))
                    {
                        MessageBox.Show(this,
                            string.Format("'{0}' must be a {1} of 0 or more.", TitleOf(property),
                                property.PropertyType == typeof(int) ? "whole number" : "number"),
                            Title);
                        FocusBox(box);
                        return false;
                    }
                    // The cast to object keeps the two branches from being unified to double. An
                    // int property then receives a boxed int, which SetValue requires for that
                    // property.
                    values[property] = property.PropertyType == typeof(int) ? (object)(int)number : number;
                }
            }
            // Writing happens only here, after every editor has passed, so settings is never left
            // half updated.
            foreach (KeyValuePair<PropertyInfo, object> value in values)
                value.Key.SetValue(settings, value.Value);
            return true;
        }

        /// <summary>
        /// Gives the definition's title as written, without the unit rewrite of LabelFor, or the
        /// bare property name for an Other-tab row. It is used in the message for non-length
        /// numbers.
        /// </summary>
        private static string TitleOf(PropertyInfo property)
        {
            SettingDefinition definition = Definitions.FirstOrDefault(d => d.Key == property.Name);
            if (definition == null)
                return property.Name;
            return definition.Title;
        }

        // Brings the tab of the box to the front and selects its text.
        private static void FocusBox(TextBox box)
        {
            // Walks up from the box, taking the visual parent or, where there is none, the logical
            // parent, until it reaches a TabItem or runs out of parents.
            DependencyObject current = box;
            while (current != null && !(current is TabItem))
                current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
            // Selecting the owning tab brings a box on a tab in the background to the front, so
            // the focus and selection below are visible to the user.
            if (current is TabItem tab)
                tab.IsSelected = true;
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// After the user confirms, this checks and saves the current values, opens settings.xml in
        /// Notepad and closes the dialog as saved. Cancelling the confirmation, or an invalid box,
        /// leaves the dialog open and writes nothing.
        /// </summary>
        private void OpenSettingsFile()
        {
            if (MessageBox.Show(this,
                    "Changes made in this window are saved first. Then settings.xml opens in Notepad; close this window, edit and save the file, and run the tool again.",
                    Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            if (!ReadValues())
                return;
            settings.Save();
            // The full path is wrapped in quotes so that a folder name containing spaces reaches
            // Notepad as one argument.
            Process.Start("notepad.exe", "\"" + Path.Combine(StoragePaths.PanelDataFolder(), "settings.xml") + "\"");
            // A true result closes the modal dialog. OnClosed then keeps any new unit mode, and
            // ShowSettings logs the result as saved.
            DialogResult = true;
        }

        private void OnOpenFileClick(object sender, RoutedEventArgs e)
        {
            OpenSettingsFile();
        }

        private void OnRestoreDefaultsClick(object sender, RoutedEventArgs e)
        {
            // Shows the values of a fresh FitSettings without the Last... choices. Nothing is
            // written until Save, so Cancel still drops the defaults. The unit mode of LengthUnits
            // itself is not changed here.
            ShowValues(new FitSettings(), false);
            // Skipped when the extra panel was not built.
            lorreNiaPanel?.ApplyDefaults();
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // An invalid box has already been reported and focused by ReadValues, so the dialog
            // just stays open.
            if (!ReadValues())
                return;
            // If the LorreNia delay is refused, the window stays open and nothing is saved to
            // disk. The values read above stay in the settings object held by this window.
            if (lorreNiaPanel == null || lorreNiaPanel.ValidateDelay(this))
            {
                // The settings file is written before the extra panel saves its own data. Both
                // happen only after every check has passed.
                settings.Save();
                lorreNiaPanel?.SaveSettings();
                // A true result closes the dialog and tells the caller that the settings were
                // saved.
                DialogResult = true;
            }
        }

        private void OnShowAllClick(object sender, RoutedEventArgs e)
        {
            UpdateVisibility();
        }

        // Closed without saving: the unit mode goes back to what it was.
        private void OnClosed(object sender, EventArgs e)
        {
            // Any result other than true, whether Cancel, Escape or the close box, counts as not
            // saved. The unit mode that OnUnitsChanged may have switched is then put back.
            if (!DialogResult.GetValueOrDefault())
                LengthUnits.UnitMode(originalUnitsMode);
        }

        private bool IsRowVisible(PropertyInfo property)
        {
            // Index 0 of each row is its label, which always carries the same visibility as the
            // rest of the row.
            return rowElements[property][0].Visibility == Visibility.Visible;
        }

        /// <summary>
        /// One row's description: the tab group, the FitSettings property name, the label and the
        /// text under the editor. When choices are given, the row gets a ComboBox instead of a
        /// TextBox.
        /// </summary>
        private sealed class SettingDefinition
        {
            public readonly string Group;
            public readonly string Key;
            public readonly string Title;
            public readonly string Description;
            // Pairs of stored value and shown text.
            public readonly string[] Choices;

            public SettingDefinition(string group, string key, string title, string description, params string[] choices)
            {
                Group = group;
                Key = key;
                Title = title;
                Description = description;
                // When no choices are passed, the params array is empty rather than null, so
                // BuildTab can test Choices.Length directly.
                Choices = choices;
            }
        }
    }
}
