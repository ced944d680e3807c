/*
 * Shows a point-cloud deviation map for the model bound to the active 3D view and lets the user
 * set how it is coloured, make it again, remove it, and take per-place snapshots that can be
 * exported. Model context and the viewpoint host are static, so every window of this class talks
 * to the same host and model, while at most one persistent pane is tracked in Shown. Settings
 * edits go through MutateSettings, which saves them to the board for the persistent pane or keeps
 * them in a session copy for other windows. Make and recolour requests go to the host
 * asynchronously, and the result comes back in a callback. That result becomes last, is written to
 * a per-user file, and drives RenderView and RenderSnapshots. Snapshots run one place at a time,
 * chaining each view, wait and capture through callbacks before the next starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;
using Path = System.IO.Path;

namespace RevitBoard.Checks;

/// <summary>
/// Point deviation: how far the scan is from the model, coloured point by point.
/// One pane, bound to the model of the active 3D view.
/// </summary>
public partial class DeviationWindow : ToolWindow
{
    /// <summary>
    /// Palette offered in every colour swatch's menu; the chosen hex text is what gets stored in
    /// the settings and parsed again by Brush and Paint.
    /// </summary>
    private static readonly (string Name, string Colour)[] Colours =
    [
        ("Green", "#22B04A"), ("Yellow", "#F2C511"), ("Orange", "#F5A524"), ("Red", "#E5302F"),
        ("Magenta", "#D62AD0"), ("Blue", "#1E5ADC"), ("Cyan", "#14B8C8"), ("Grey", "#8C8C8C"),
    ];

    /// <summary>
    /// Set only by a window built with persist true, and cleared on close only if it still points
    /// at that window.
    /// </summary>
    private static DeviationWindow? Shown;          // persistent pane bound to the model
    /// <summary>
    /// Shared by all instances: a window built without a context follows whatever model ShowSingle
    /// or SetModelContext last set.
    /// </summary>
    private static ModelContext? Linked;
    /// <summary>
    /// Shared by all instances and overwritten only by a non-null constructor argument or by
    /// ShowSingle; every Revit action checks it for null first.
    /// </summary>
    private static IViewpointHost? Host;
    /// <summary>
    /// True: settings edits are saved to the board; false: they stay in session for this window
    /// only.
    /// </summary>
    private readonly bool persist;
    /// <summary>
    /// The result this window shows, reloaded from LastPath on each model change, replaced by Make
    /// and Recolour and set to null by Remove.
    /// </summary>
    private DeviationResult? last;
    /// <summary>
    /// Guards MakeMap and Recolour against overlapping; each sets it before calling the host and
    /// clears it in the host's callback.
    /// </summary>
    private bool coloring;                          // a map is being made or coloured again
    private bool snapping;                          // snapshots are being taken
    /// <summary>
    /// Null until the first edit in a non-persistent window; from then on Current returns this copy
    /// instead of loading the board settings.
    /// </summary>
    private LorreNiaSettings? session;             // temporary-session mode: settings, not files
    private DispatcherTimer? recolourTimer;         // debounces setting changes

    /// <summary>The snapshots of this map window's result, shown in the Snapshots tab.</summary>
    public IList<DeviationSnapshot> Snapshots => List.Items;
    /// <summary>
    /// Holds the snapshots of every tab together (Mine filters by tab); LoadSnapshots replaces the
    /// whole object, so Snapshots always reads the current one.
    /// </summary>
    private DeviationSnapshotList List = new();
    /// <summary>
    /// Both this path and LastPath are computed from Linked on each use, so they follow the model
    /// currently bound.
    /// </summary>
    private string SnapPath => CloudFiles.Mine(Linked, "PointDeviation", "snapshots");
    /// <summary>
    /// Pictures go into a per-user folder beside the board files when the model has a boards
    /// folder, otherwise into a local maps folder under the board settings.
    /// </summary>
    private string SnapFolder => CloudFiles.BoardsFolder(Linked) is { } folder
        ? Path.Combine(folder, "PointDeviation", "snapshots-" + BoardLibrary.SafeName(ViewpointStore.MyId))
        : Path.Combine(BoardSettings.Folder, "maps", "snapshots");

    /// <summary>Select the Snapshots tab.</summary>
    public void ShowSnapshotsTab() => Tab_Click(BShowSnapshots, new RoutedEventArgs());

    /// <summary>
    /// Raised while the kind combo is refilled so SnapKind_Changed ignores the selection changes
    /// that Clear and SelectedIndex fire.
    /// </summary>
    private bool syncing;
    private void PopulateSnapChoices()
    {
        // Read once so the kinds, the selected kind and the maximum all come from the same
        // settings object.
        var settings = Current;
        // Only the kinds of place this tab's map can hold
        var kinds = Mode == DeviationMode.Missing
            ? (RegionKind[])[RegionKind.Missing]
            : (RegionKind[])[RegionKind.Red, RegionKind.YellowRed];
        syncing = true;
        try
        {
            SnapKindBox.Items.Clear();
            foreach (RegionKind kind in kinds)
                SnapKindBox.Items.Add(new ComboBoxItem { Content = KindLabel(kind), Tag = kind });
            // A stored kind that this mode does not offer gives IndexOf −1, clamped to 0: for
            // example a stored Missing in the Map Colors tab selects Red.
            SnapKindBox.SelectedIndex = Math.Max(0, Array.IndexOf(kinds, settings.DevSnapKind));
        }
        finally
        {
            syncing = false;
        }
        // Only shown here; the number typed is validated and saved when snapshots are taken.
        SnapMax.Text = settings.DevSnapMax.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>Snapshots of the current tab's mode.</summary>
    private List<DeviationSnapshot> Mine => List.Items.Where(IsMine).ToList();
    private static string TabLabel(DeviationMode value) => value switch
    {
        DeviationMode.Bands => "Map Colors",
        DeviationMode.Heat => "Heatmap",
        _ => "Missing Map",
    };
    /// <summary>
    /// Labels include the current green and yellow limits, so they are rebuilt by
    /// PopulateSnapChoices when the mode changes but not when a limit is edited.
    /// </summary>
    private string KindLabel(RegionKind value) => value switch
    {
        RegionKind.YellowRed => $"Yellow and red (beyond ±{(Current.DevGoodMm):0.#} mm)",
        RegionKind.Red => $"Red (beyond ±{(Current.DevWarnMm):0.#} mm)",
        _ => "Not modelled",
    };
    /// <summary>The deviation shown in this map window — its own, never the last one made elsewhere.</summary>
    public DeviationResult? LastMap => last;
    private string LastPath => CloudFiles.Mine(Linked, "PointDeviation", "last-map");
    /// <summary>
    /// Falls back to Red when the combo has no selection yet.
    /// </summary>
    private RegionKind SnapKind =>
        SnapKindBox.SelectedItem is ComboBoxItem { Tag: RegionKind kind } ? kind : RegionKind.Red;

    /// <summary>
    /// Constructor: the static host and model are replaced only by non-null arguments, and the
    /// model result is loaded on Loaded, when the XAML parts exist.
    /// </summary>
    public DeviationWindow(
        bool persist,
        IViewpointHost? host = null,
        ModelContext? context = null)
    {
        // Must run first: every later step fills or reads controls defined in the XAML.
        InitializeComponent();
        this.persist = persist;
        if (host is not null)
            Host = host;
        if (context is not null)
            Linked = context;
        // Only a persistent window becomes the pane that SetModelContext re-renders.
        if (persist)
            Shown = this;
        SetUpWindow("deviation-window", 1100, 740, persist);
        // BuildOptions sets the mode buttons from the settings, and PopulateSnapChoices reads that
        // mode, so this order matters.
        BuildOptions();
        PopulateSnapChoices();
        // The reference check keeps a newer pane registered when an older window closes after it.
        Closed += (_, _) => { if (ReferenceEquals(Shown, this)) Shown = null; };
        // Deferred to Loaded so the result, snapshots and headline are drawn into loaded controls.
        Loaded += (_, _) => OnMapContextChanged();
    }

    /// <summary>Open the pane for this 3D view's model.</summary>
    public static DeviationWindow ShowSingle(
            IntPtr owner, ModelContext? context, IViewpointHost host)
    {
        // Host and model are updated before the existing pane is reused, so a pane shown for
        // another model first reloads that model's result.
        Host = host;
        SetModelContext(context);
        if (Shown is not null)
        {
            if (Shown.WindowState == WindowState.Minimized)
                Shown.WindowState = WindowState.Normal;
            Shown.Activate();
            return Shown;
        }
        // Null host and context because the statics were just set above.
        DeviationWindow window = new(true, null, null);
        // A Win32 owner keeps the WPF window above its native owner window; a zero handle leaves
        // it without an owner.
        if (owner != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = owner;
        window.Show();
        return window;
    }

    /// <summary>A 3D view took or lost focus: show this model's result in the pane.</summary>
    public static void SetModelContext(ModelContext? context)
    {
        // Same model (as ModelContext.Same judges it): nothing is reloaded, so focus changes
        // between views of one model cost nothing.
        if (ModelContext.Same(Linked, context))
            return;
        Linked = context;
        // Only the persistent pane follows the model; other windows keep showing what they loaded.
        Shown?.OnMapContextChanged();
    }

    /// <summary>A model is closing: drop the pane bound to it (no other model is current).</summary>
    public static void ModelClosing(string? key)
    {
        // A null key, or a key of another model, leaves the binding alone.
        if (key is not null && Linked?.Key == key)
            SetModelContext(null);
    }

    private void OnMapContextChanged()
    {
        ModelLine.Text = Linked is null ? "No model" : Linked.Name;
        // Load gives null when this model has no stored map, which leaves the window in its
        // initial-hint state.
        last = CloudFiles.Load<DeviationResult>(LastPath);
        LoadSnapshots();
        RenderView();
    }

    private void LoadSnapshots()
    {
        // No stored list: an empty one, so Snapshots and Mine never see null.
        List = CloudFiles.Load<DeviationSnapshotList>(SnapPath) ?? new DeviationSnapshotList();
        RenderSnapshots();
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The two toggle buttons act as tabs: exactly one is checked and only its panel is
        // visible.
        bool snapshots = sender == BShowSnapshots;
        BShowMap.IsChecked = !snapshots;
        BShowSnapshots.IsChecked = snapshots;
        MapTab.Visibility = snapshots ? Visibility.Collapsed : Visibility.Visible;
        SnapshotsTab.Visibility = snapshots ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Apply a change to the settings in use (this window's session copy, or the board).</summary>
    private void MutateSettings(Action<LorreNiaSettings> change)
    {
        // Current is copied so that a session object already handed out is not changed in place;
        // the edited copy then replaces it.
        LorreNiaSettings settings =
            Current.Copy(); // never the session copy itself
        change(settings);
        // The persistent pane writes to the board settings, which every later Current read in any
        // window will load.
        if (persist)
            settings.Save();
        else
            session = settings; // this map window only: a board preset is not touched
    }
    /// <summary>This session's settings (the board's, unless Temporary is on).</summary>
    private LorreNiaSettings Current => session ?? LorreNiaSettings.Load();

    /// <summary>
    /// Rebuilds every option panel from Current; each panel is cleared first so the method can run
    /// again without duplicating rows.
    /// </summary>
    private void BuildOptions()
    {
        LorreNiaSettings settings = Current;
        SetMode(settings.DevMode);

        GoodPanel.Children.Clear();
        // Colour-map limits and colours schedule a debounced recolour, since they change colours
        // only and need no new measurement.
        Threshold(GoodPanel, "Green within ±", settings.DevGoodMm, settings.DevGoodColour,
            0.1, 1000,
            value => { MutateSettings(s => s.DevGoodMm = value); RecolourSoon(); },
            colour => { MutateSettings(s => s.DevGoodColour = colour); RecolourSoon(); });
        Threshold(GoodPanel, "Yellow within ±", settings.DevWarnMm, settings.DevWarnColour,
            0.1, 2000,
            value => { MutateSettings(s => s.DevWarnMm = value); RecolourSoon(); },
            colour => { MutateSettings(s => s.DevWarnColour = colour); RecolourSoon(); });
        // Red has no number of its own: it is every point beyond the yellow limit, so its row is
        // only a label and a swatch.
        DockPanel badRow = new() { Margin = new Thickness(0, 3, 0, 3) };
        TextBlock badLabel = new() { Text = "Red beyond", VerticalAlignment = VerticalAlignment.Center };
        badLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Button badSwatch = Swatch(settings.DevBadColour,
            colour => { MutateSettings(s => s.DevBadColour = colour); RecolourSoon(); });
        DockPanel.SetDock(badSwatch, Dock.Right);
        badRow.Children.Add(badSwatch);
        badRow.Children.Add(badLabel);
        GoodPanel.Children.Add(badRow);

        HeatPanel.Children.Clear();
        // The heat range also recolours; the tooltip describes the blue-to-red scale drawn in
        // RenderView.
        OptionRows.Number(HeatPanel, "Heat map range  ±", settings.DevHeatRangeMm, "mm",
            1, 2000, value => { MutateSettings(s => s.DevHeatRangeMm = value); RecolourSoon(); },
            "Blue at −range (inside), green at 0, red at +range (outside)", 140);

        // Missing-map and scan options are only saved and start no recolour; Recolour refuses
        // Missing maps in any case.
        MissingPanel.Children.Clear();
        Threshold(MissingPanel, "Not modelled beyond", settings.DevMissingMm,
            settings.DevMissingColour, 1, 5_000,
            value => MutateSettings(s => s.DevMissingMm = value),
            colour => MutateSettings(s => s.DevMissingColour = colour), 130);
        TextBlock note = new()
        {
            Text = "The rest keeps the scan's own colours.",
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11.5,
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
        MissingPanel.Children.Add(note);

        ScanPanel.Children.Clear();
        OptionRows.Number(ScanPanel, "Leave out points farther than", settings.DevSearchMm, "mm",
            1, 5_000, value => MutateSettings(s => s.DevSearchMm = value),
            "Farther from every element: something not modelled (not on the map)", 170);
        OptionRows.Number(ScanPanel, "Read the scan every", settings.DevSpacingMm, "mm", 0.5, 200,
            value => MutateSettings(s => s.DevSpacingMm = value), "Larger: fewer points, faster", 170);
        OptionRows.Number(ScanPanel, "Heatmap: farther points (grey) one every",
            settings.DevHeatFarSpacingMm, "mm", 1, 1000,
            value => MutateSettings(s => s.DevHeatFarSpacingMm = value),
            "Heatmap keeps the points farther than the distance above, grey and thinned, so you still see what is not modelled", 170);
        // Stored as an int; the number box bounds it to 10,000–20,000,000.
        OptionRows.Number(ScanPanel, "At most", settings.DevMaxPoints, "points", 10_000, 20_000_000,
            value => MutateSettings(s => s.DevMaxPoints = (int)value), null, 170);
        OptionRows.Check(ScanPanel, "Hide the scans while the map is shown",
            settings.DevHideOriginals,
            value => MutateSettings(s => s.DevHideOriginals = value),
            "Temporary Hide: this computer and this session only");

        // Shows only the panel for the mode SetMode checked above.
        SyncMode();
    }

    /// <summary>
    /// One number row with a colour swatch docked on its right; the swatch is added first so the
    /// number panel, added last, fills the remaining width.
    /// </summary>
    private void Threshold(StackPanel panel, string label, double value, string colour,
        double min, double max, Action<double> changed, Action<string> colourChanged, double labelWidth = 110)
    {
        DockPanel row = new() { Margin = new Thickness(0, 3, 0, 3) };
        Button swatch = Swatch(colour, colourChanged);
        DockPanel.SetDock(swatch, Dock.Right);
        row.Children.Add(swatch);
        StackPanel number = new();
        OptionRows.Number(number, label, value, "mm", min, max, changed, null, labelWidth);
        row.Children.Add(number);
        panel.Children.Add(row);
    }

    /// <summary>A small clickable colour chip showing the chosen colour; click to change it.</summary>
    private Button Swatch(string colour, Action<string> changed)
    {
        Border chip = new()
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
        };
        // An unparsable value is ignored and leaves the chip's previous fill, so a bad stored
        // colour shows as an empty chip rather than throwing.
        void Paint(string value)
        {
            try { chip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
            catch { /* bad value */ }
        }
        Paint(colour);

        ContextMenu menu = new();
        foreach ((string name, string value) in Colours)
        {
            MenuItem item = new()
            {
                Header = name,
                Icon = new Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new CornerRadius(7),
                    Background = (Brush)new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(value)),
                },
            };
            item.Click += (_, _) =>
            {
                Paint(value);
                changed(value);
            };
            menu.Items.Add(item);
        }
        Button button = new() { Content = chip, Width = 30, Height = 28, Padding = new Thickness(0), ToolTip = "Colour", Margin = new Thickness(8, 0, 0, 0) };
        button.ContextMenu = menu;
        // The context menu is also opened on left-click, placed against this button.
        button.Click += (_, _) =>
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        return button;
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // Any sender that is neither Heat nor Bands is taken as Missing.
        DeviationMode mode = sender == ModeHeat ? DeviationMode.Heat
            : sender == ModeBands ? DeviationMode.Bands : DeviationMode.Missing;
        SetMode(mode);
        // Saved only when it differs, so clicking the checked mode again writes nothing.
        if (Current.DevMode != mode)
            MutateSettings(s => s.DevMode = mode); // this view's mode (a board preset, unless Temporary)
        SyncMode();
        // The kinds on offer depend on the mode, so the combo is refilled before the view and
        // snapshots are redrawn.
        PopulateSnapChoices();
        RenderView();
        // A recolour is queued as well; it returns at once when either the map or the new mode is
        // Missing.
        RecolourSoon();
    }

    /// <summary>Re-colour the current map shortly after a setting changed: debounced, no measurement.</summary>
    private void RecolourSoon()
    {
        // One timer per window, created on first use and reused for its lifetime.
        if (recolourTimer is null)
        {
            recolourTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            recolourTimer.Tick += DebouncedRecolour;
        }
        // Stop then Start restarts the 700 ms wait, so three edits 300 ms apart give one recolour
        // 700 ms after the last.
        recolourTimer.Stop();
        recolourTimer.Start();
    }

    /// <summary>
    /// Re-colour the map currently in Revit with the settings above: no scan is read and nothing
    /// is measured, so it is fast. Without a coloured map, or while busy, <paramref name="done"/> gets null.
    /// </summary>
    public void Recolour(Action<DeviationResult?>? done = null)
    {
        DeviationResult? map = last;
        // Needs a host, an idle window and a successful map with a Revit id; Missing maps in
        // either place cannot be recoloured, so done gets null.
        if (Host is null || coloring || map is null || map.Error is not null || string.IsNullOrEmpty(map.MapId)
            || map.Mode == DeviationMode.Missing || Mode == DeviationMode.Missing)
        {
            done?.Invoke(null);
            return;
        }
        coloring = true;
        MakeButton.IsEnabled = RemoveButton.IsEnabled = false;
        BusyText.Text = "Colouring the map again...";
        // The request is built from the current settings, so the recolour uses the limits, colours
        // and mode just edited.
        DeviationRequest request = Current.DeviationRequest(CloudFiles.BoardsFolder(Linked));
        Host.RecolourDeviationMap(request, map, result =>
        {
            coloring = false;
            MakeButton.IsEnabled = RemoveButton.IsEnabled = true;
            BusyText.Text = "";
            // On failure last is kept, so the previous map stays shown and can still be removed.
            if (result.Error is not null)
            {
                ShowHint(result.Error);
                done?.Invoke(result);
                return;
            }
            last = result;
            // Saved at once so reopening the model or the pane shows the recoloured map.
            CloudFiles.Save(LastPath, last);
            if (result.FilePath is not null)
                CloudFiles.DeleteMine(result.FilePath, "deviation", request.UserTag, result.FilePath);
            RenderView();
            ShowHint($"Map coloured again in {result.Milliseconds / 1000.0:0.0} s " +
                $"({(result.Mode == DeviationMode.Heat ? "Heatmap" : "Map Colors")}), without measuring.");
            done?.Invoke(result);
        });
    }

    private void SetMode(DeviationMode mode)
    {
        // Exactly one of the three toggles ends up checked.
        ModeHeat.IsChecked = mode == DeviationMode.Heat;
        ModeBands.IsChecked = mode == DeviationMode.Bands;
        ModeMissing.IsChecked = mode == DeviationMode.Missing;
    }

    private void SyncMode()
    {
        DeviationMode mode = Mode;
        HeatPanel.Visibility = mode == DeviationMode.Heat ? Visibility.Visible : Visibility.Collapsed;
        GoodPanel.Visibility = mode == DeviationMode.Bands ? Visibility.Visible : Visibility.Collapsed;
        MissingPanel.Visibility = mode == DeviationMode.Missing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Heat is the fallback when neither Missing nor Bands is checked.
    /// </summary>
    private DeviationMode Mode =>
        ModeMissing.IsChecked == true ? DeviationMode.Missing
        : ModeBands.IsChecked == true ? DeviationMode.Bands : DeviationMode.Heat;

    private void Make_Click(object sender, RoutedEventArgs e) => MakeMap();

    /// <summary>Make (or re-make) the deviation map in the current view; <paramref name="done"/> reports the
    /// result. Does nothing while Revit is not connected or a map is being made. It deletes this user's
    /// earlier deviation files when the new map is made.</summary>
    public void MakeMap(Action<DeviationResult?>? done = null)
    {
        if (Host is null || coloring)
            return;
        // Any number box being typed into loses focus before the request is built from Current.
        DropTextFocus();
        coloring = true;
        MakeButton.IsEnabled = RemoveButton.IsEnabled = false;
        DeviationRequest request = Current.DeviationRequest(CloudFiles.BoardsFolder(Linked));
        // Tells the host which map id to replace; null when no map is shown.
        request.Replace = last?.MapId; // the map shown is replaced
        BusyText.Text = "Reading the scan and measuring it against the model... (Revit is busy for a while with large scans)";
        // Captured before the call because last may change before the callback runs.
        DeviationResult? earlier = last;
        Host.MakeDeviationMap(request, result =>
        {
            coloring = false;
            MakeButton.IsEnabled = RemoveButton.IsEnabled = true;
            BusyText.Text = "";
            if (result.Error is not null)
            {
                ShowHint(result.Error);
                MessageBox.Show(this, result.Error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
                done?.Invoke(result);
                return;
            }
            // Scans hidden by the earlier map stay on the list; for [A] then [B] the result is [A,
            // B], and Union drops a scan named twice.
            result.HiddenClouds = (earlier?.HiddenClouds ?? [])
                .Union(result.HiddenClouds).ToList(); // every scan stays hidden
            last = result;
            CloudFiles.Save(LastPath, last);
            // Returns how many of this user's earlier deviation files were deleted, reported at
            // the end of the hint.
            int old = CloudFiles.DeleteMine(result.FilePath,
                "deviation", request.UserTag, result.FilePath);
            RenderView();
            ShowHint($"Map made in {result.Milliseconds / 1000.0:0.0} s: {result.PointsKept:N0} points within " +
                $"{request.SearchMm:0} mm of {result.Elements} element(s)." +
                (result.FarShown > 0 ? $" {result.FarShown:N0} farther points grey." : "")
                + (old > 0 ? $" {old} older file(s) of yours deleted." : ""));
            done?.Invoke(result);
        });
    }

    /// <summary>Move keyboard focus off any text box.</summary>
    private void DropTextFocus()
    {
        if (Keyboard.FocusedElement is TextBox)
            Keyboard.ClearFocus();
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveMap();

    /// <summary>Remove the deviation map from the model and show the scans again.</summary>
    public void RemoveMap(Action<string?>? done = null)
    {
        if (Host is null)
            return;
        // An empty list when there is no map id; the host call is still made and its callback
        // still runs.
        List<string> majorIds = !string.IsNullOrEmpty(last?.MapId) ? [last!.MapId!] : [];
        string? file = last?.FilePath;
        Host.RemoveLorreNiaClouds(majorIds, error =>
        {
            if (error is null)
            {
                // Uses the same per-user tag as the snapshot folder; no file, no deletion.
                int old = file is null
                    ? 0 : CloudFiles.DeleteMine(file, "deviation", BoardLibrary.SafeName(ViewpointStore.MyId), null);
                last = null;
                // Saving null clears the stored map, so this model reopens with no map.
                CloudFiles.Save<DeviationResult>(LastPath, null);
                RenderView();
                ShowHint("Map removed; the scans are shown again." + (old > 0 ? $" {old} file(s) deleted." : ""));
            }
            else
            {
                ShowHint(error);
            }
            done?.Invoke(error);
        });
    }

    // Results -----------------------------------------------------------------

    private void RenderView()
    {
        // Draws the headline, pie or heat scale, legend and element list from last; when nothing
        // matches the tab it clears them and shows a hint instead.
        DeviationResult? map = last;
        DeviationMode mode = Mode;
        // A map with no kept and no missing points counts as not ready, the same as no map.
        bool ready = map is not null && map.Error is null && (map.PointsKept > 0 || map.Missing > 0);
        // The map a tab shows is the one of the same kind; another tab asks for its own Make.
        bool shows = ready && mode == DeviationMode.Missing == (map!.Mode == DeviationMode.Missing);
        Notice.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
        InitialHint.Visibility = shows ? Visibility.Collapsed : Visibility.Visible;
        InitialHint.Text = ready && !shows
            ? "The map shown was made in another tab. Press  Make deviation map  for the " +
                (mode == DeviationMode.Missing ? "Missing Map" : mode == DeviationMode.Heat ? "Heatmap" : "Map Colors") + "."
            : "Open a 3D view with the point cloud, turn on a section box round the part to check, then press  Make deviation map.";
        RemoveButton.IsEnabled = ready && !coloring;
        RenderSnapshots();
        if (!shows)
        {
            Elements.ItemsSource = null;
            Strip.Children.Clear();
            Legend.Children.Clear();
            return;
        }
        LorreNiaSettings settings = Current;
        // At least 1, so a map with no kept points gives 0 % everywhere instead of dividing by
        // zero.
        int total = Math.Max(1, map!.PointsKept);
        double goodPercent = 100.0 * map.Good / total;
        double warnPercent = 100.0 * map.Warn / total;
        double badPercent = 100.0 * map.Bad / total;
        double insidePercent = 100.0 * map.Inside / total;
        bool heat = mode == DeviationMode.Heat;

        if (mode == DeviationMode.Missing)
        {
            // The share not modelled is of all points read here: 800 kept and 200 missing give 20
            // %.
            int read = map.PointsKept + map.Missing;
            Headline.Text = $"{100.0 * map.Missing / Math.Max(1, read):0.#} % of the scan is not modelled " +
                $"(farther than {map.MissingMm:0} mm)";
            Detail.Text = $"{map.Missing:N0} points not modelled, {map.PointsKept:N0} on the model, " +
                $"of {map.PointsRead:N0} read; compared with {map.ComparedWith}." +
                (map.HiddenClouds.Count > 0 ? " The scans are hidden for now on this computer." : "") +
                $"  \"{map.MapName}\"";
            Pie.Visibility = ColourStrip.Visibility = HeatLabels.Visibility = Visibility.Collapsed;
            Expand.Visibility = Visibility.Collapsed;
            // Counts only regions of the Missing kind; the 30-point size is stated in the text,
            // not checked here.
            Counts.Text =
                $"Not modelled: {map.Regions.Count(r => r.Kind == RegionKind.Missing)} place(s) of 30 points or more (Snapshots: one picture each).";
            return;
        }

        Expand.Visibility = Visibility.Visible;
        Headline.Text = heat
            ? $"Mean distance to the model ±{map.MeanAbsMm:0.0} mm"
            : $"{goodPercent:0} % of the points within ±{settings.DevGoodMm:0.#} mm";
        Detail.Text =
            $"{map.PointsKept:N0} of {map.PointsRead:N0} points read are within " +
            $"{settings.DevSearchMm:0} mm of {map.ComparedWith}." +
            (map.FarShown > 0 ? $" Farther points kept grey (thinned): {map.FarShown:N0}." : "")
            + (map.HiddenClouds.Count > 0 ? " The scans are hidden for now on this computer." : "") +
            $"  \"{map.MapName}\"";
        Brush goodBrush = Brush(settings.DevGoodColour);
        Brush warnBrush = Brush(settings.DevWarnColour);
        Brush badBrush = Brush(settings.DevBadColour);
        // Pie of the three band counts in the order green, yellow, red.
        StripSegment(Strip, [
            (map.Good, goodBrush), (map.Warn, warnBrush), (map.Bad, badBrush)]);
        Legend.Children.Clear();
        LegendRow(goodBrush, $"within ±{settings.DevGoodMm:0.#} mm", map.Good, goodPercent);
        LegendRow(warnBrush, $"±{settings.DevGoodMm:0.#} to ±{settings.DevWarnMm:0.#} mm",
            map.Warn, warnPercent);
        LegendRow(badBrush, $"beyond ±{settings.DevWarnMm:0.#} mm", map.Bad, badPercent);
        // Formats like +0.0;-0.0;0 print an explicit sign, and zero without one.
        Counts.Text =
            $"Inside the elements (−): {insidePercent:0} %   ·   outside (+): {100 - insidePercent:0} %\n" +
            $"Mean {map.MeanMm:+0.0;-0.0;0} mm   ·   mean either way {map.MeanAbsMm:0.0} mm   ·   " +
            $"from {map.MinMm:+0;-0;0} to {map.MaxMm:+0;-0;0} mm";
        // Heat maps show the colour scale and its end labels instead of the pie.
        Pie.Visibility = heat ? Visibility.Collapsed : Visibility.Visible;
        ColourStrip.Visibility = HeatLabels.Visibility = heat ? Visibility.Visible : Visibility.Collapsed;
        if (heat)
        {
            // Inside the elements (blue) → on them (green) → outside (red).
            LinearGradientBrush scale = new() { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
            // Nine stops across the strip: step/4 − 1 runs from −1 to +1, so with a 50 mm range
            // step 0 is −50 mm, step 4 is 0 and step 8 is +50 mm, at offsets 0 to 1.
            for (int step = 0; step <= 8; step++)
            {
                // The colour comes back packed as red in bits 16–23, green in 8–15 and blue in
                // 0–7; the shifts and byte casts take each channel.
                int colour = DeviationMath.Heat(settings.DevHeatRangeMm * (step / 4.0 - 1),
                    settings.DevHeatRangeMm);
                scale.GradientStops.Add(new GradientStop(
                    System.Windows.Media.Color.FromRgb((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour),
                    step / 8.0));
            }
            ColourStrip.Background = scale;
            HeatLow.Text = $"−{settings.DevHeatRangeMm:0} mm (inside)";
            HeatHigh.Text = $"+{settings.DevHeatRangeMm:0} mm (outside)";
        }
        GoodColumn.Header = $"±{settings.DevGoodMm:0.#} mm";
        // A zero width hides the percentage-within-green column in Heat mode.
        GoodColumn.Width = heat ? 0 : 80;
        // The worst-only filter means nothing in Heat mode, where every element is listed.
        Critical.Visibility = heat ? Visibility.Collapsed : Visibility.Visible;
        FillElements();
    }

    private void FillElements()
    {
        // Called from RenderView and from the filter checkbox; with no map the list is left as it
        // is.
        if (last is not { } map)
            return;
        LorreNiaSettings settings = Current;
        Brush insideBrush = Brush(settings.DevGoodColour);
        Brush waitingBrush = Brush(settings.DevWarnColour);
        Brush outsideBrush = Brush(settings.DevBadColour);
        // Order is kept as in the result; with the filter on, only elements that have red points
        // stay.
        List<ElementDeviation> rows = map.PerElement
            .Where(e => Mode == DeviationMode.Heat || Critical.IsChecked != true || e.Bad > 0)
            .ToList();
        // The title shows "n of m" only when the filter removed rows.
        ElementsTitle.Text = $"Per element ({rows.Count}" + (rows.Count != map.PerElement.Count
            ? " of " + map.PerElement.Count : "") + ") · worst first · click: select it in Revit";
        Elements.ItemsSource = rows.Select(e => new ElementRow
        {
            Deviation = e,
            Dot = Mode == DeviationMode.Heat ? Scale(e.MeanMm, settings.DevHeatRangeMm)
                : e.GoodPercent >= 90 ? insideBrush : e.GoodPercent >= 60 ? waitingBrush : outsideBrush,
        }).ToList();
    }

    /// <summary>
    /// Single heat colour for one value, frozen so the many row brushes share no change tracking.
    /// </summary>
    private static Brush Scale(double mm, double range)
    {
        int colour = DeviationMath.Heat(mm, range);
        SolidColorBrush brush = new(System.Windows.Media.Color.FromRgb(
            (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour));
        brush.Freeze();
        return brush;
    }
    private void Critical_Click(object sender, RoutedEventArgs e) => FillElements();

    /// <summary>
    /// One legend line: dot, percentage to one decimal, the band's limits and its point count.
    /// </summary>
    private void LegendRow(Brush brush, string label, int points, double percent)
    {
        StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Margin = new Thickness(0, 4, 0, 4);
        row.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = brush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        TextBlock text = new() { Text = $"{percent:0.#} %   {label}   ({points:N0})", FontSize = 13 };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        row.Children.Add(text);
        Legend.Children.Add(row);
    }

    /// <summary>
    /// Draws a pie of radius 86 centred at (90, 90), starting at twelve o'clock and going clockwise
    /// in the order given.
    /// </summary>
    private void StripSegment(Canvas target, (int Points, Brush Brush)[] segments)
    {
        target.Children.Clear();
        double total = segments.Sum(s => s.Points);
        // No points at all: the canvas stays empty.
        if (total <= 0)
            return;
        const double centerX = 90, centerY = 90, radius = 86;
        double angle = -Math.PI / 2;
        foreach ((int points, Brush brush) in segments)
        {
            double fraction = points / total;
            if (fraction <= 0)
                continue;
            // A segment that is the whole pie is drawn as a circle, because an arc from a point
            // back to itself draws nothing.
            if (fraction >= 0.9999)
            {
                target.Children.Add(new Ellipse
                {
                    Width = radius * 2,
                    Height = radius * 2,
                    Fill = brush,
                    Margin = new Thickness(centerX - radius, centerY - radius, 0, 0),
                });
                break;
            }
            // For 750, 200 and 50 points, green sweeps from −90° to 180°, yellow to 252° and red
            // to 270°.
            double end = angle + fraction * 2 * Math.PI;
            PathFigure figure = new() { StartPoint = new Point(centerX, centerY), IsClosed = true };
            figure.Segments.Add(new LineSegment(new Point(
                centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle)), true));
            figure.Segments.Add(new ArcSegment(new Point(
                    centerX + radius * Math.Cos(end), centerY + radius * Math.Sin(end)),
                new System.Windows.Size(radius, radius), 0, fraction > .5, SweepDirection.Clockwise, true));
            System.Windows.Shapes.Path wedge = new() { Fill = brush, Data = new PathGeometry([figure]) };
            // The outline uses the panel colour so adjacent wedges look separated.
            wedge.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "PanelBrush");
            wedge.StrokeThickness = 1.5;
            target.Children.Add(wedge);
            angle = end;
        }
    }

    /// <summary>
    /// Frozen brush from a colour text; anything ConvertFromString cannot parse gives grey.
    /// </summary>
    private static Brush Brush(string colour)
    {
        try
        {
            SolidColorBrush brush = new((System.Windows.Media.Color)ColorConverter.ConvertFromString(colour));
            brush.Freeze();
            return brush;
        }
        catch
        {
            return System.Windows.Media.Brushes.Gray;
        }
    }
    private void Element_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection or a missing host does nothing.
        if (Elements.SelectedItem is not ElementRow row || Host is null)
            return;
        // The hint shows the host's error if any, otherwise a confirmation naming the element.
        Host.SelectElements([row.Deviation.UniqueId], error => ShowHint(error ?? $"{row.Label} selected in Revit."));
    }

    private void ShowHint(string text) => HintLine.Text = text;
    /// <summary>
    /// Display wrapper bound by the element list; all texts are derived from Deviation on each
    /// read.
    /// </summary>
    public sealed class ElementRow
    {
        public ElementDeviation Deviation { get; set; } = new();
        public string Label => Deviation.Category + " " + Deviation.Id
            + (string.IsNullOrEmpty(Deviation.Type) ? "" : "  '" + Deviation.Type + "'");
        public string PointsText => Deviation.Points.ToString("N0");
        public string GoodText => $"{Deviation.GoodPercent:0} %";
        public string MeanText => $"{Deviation.MeanMm:+0.0;-0.0;0} mm";
        /// <summary>
        /// Empty for an element with no points; the upper bound is never printed below the lower.
        /// </summary>
        public string RangeText => Deviation.Points == 0 ? ""
            : $"{Deviation.MinMm:+0;-0;0} .. {Math.Max(Deviation.MinMm, Deviation.MaxMm):+0;-0;0} mm";
        public Brush? Dot { get; set; }
    }

    // Snapshots -----------------------------------------------------------
    // The places of the chosen colour, one shot each: shown in the 3D view, then picture + facts.

    private void SnapKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns during a refill, and when clearing the combo leaves no selection yet.
        if (SnapKindBox.SelectedItem is null || syncing)
            return; // clearing the combo to refill it makes no selected item yet
        RegionKind kind = SnapKind;
        // Saved only when the kind changed, then the place count and button states are redrawn.
        if (Current.DevSnapKind != kind)
            MutateSettings(s => s.DevSnapKind = kind);
        RenderSnapshots();
    }

    /// <summary>This window's snapshots, one per picked place (the worst ones of its colour first).</summary>
    private void RenderSnapshots()
    {
        // Can be called from RenderView before the Snapshots tab's controls exist.
        if (Sheets is null)
            return; // this tab may not be loaded yet
        DeviationResult? map = last;
        List<DeviationSnapshot> mine = Mine;
        // Stricter than RenderView: the map's mode must equal the tab's, so a Heat tab with a
        // Bands map offers no places.
        bool shows = map is not null && map.Mode == Mode;
        // Places of the chosen kind only; a map with no region list gives 0.
        int available = shows ? map!.Regions?.Count(Worth) ?? 0 : 0;
        SnapshotsTitle.Text = map is null
            ? $"{TabLabel(Mode)}: make a map first; then choose the places and press Snapshot."
            : shows
            ? $"{TabLabel(Mode)}: {available} place(s) in the map (30 points or more each, worst first). Snapshot shows each one in the active 3D view and takes its picture."
            : $"{TabLabel(Mode)}: the map shown is not a {TabLabel(Mode)} yet{(Mode == DeviationMode.Missing ? ": press Make deviation map" : ": it is being coloured")}. This tab's snapshots are below.";
        // Snapshot needs matching places and a window that is neither snapping nor colouring.
        SnapButton.IsEnabled = shows && available > 0 && !snapping && !coloring;
        ClearButton.IsEnabled = ExportSnapshotsButton.IsEnabled = mine.Count > 0 && !snapping;
        // Each row loads its picture from disk now, so a deleted file shows as a row without a
        // thumbnail.
        Sheets.ItemsSource = mine.Select(Row).ToList();
        BShowSnapshots.Content = mine.Count > 0 ? $"Snapshots ({mine.Count})" : "Snapshots";
    }

    /// <summary>
    /// A snapshot belongs to the tab whose mode matches its Tab value.
    /// </summary>
    private bool IsMine(DeviationSnapshot s) => s.Tab == Mode;
    private bool Worth(DeviationRegion r) => r.Kind == SnapKind;
    private SnapshotRow Row(DeviationSnapshot s) => new() { Snapshot = s, Picture = Load(s) };

    /// <summary>Take this tab's snapshots: each selected place, shown in the 3D view, then its picture.</summary>
    private void Snap_Click(object? sender, RoutedEventArgs e) => TakeSnapshots();

    /// <summary>Go through the map's places of the chosen colour, at most the number typed, showing
    /// each in the 3D view and saving its picture; <paramref name="done"/> receives how many were taken.</summary>
    public void TakeSnapshots(Action<int>? done = null)
    {
        // Returns without calling done when there is no host, no map or a run in progress.
        if (Host is null || last is null || snapping)
            return;
        // The maximum must be a whole number from 1 to 200; anything else stops here with a
        // message.
        if (!int.TryParse(SnapMax.Text.Trim(), out int count) || count < 1 || count > 200)
        {
            MessageBox.Show(this, "At most: type a number from 1 to 200.", "TormeTia",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Current.DevSnapMax != count)
            MutateSettings(s => s.DevSnapMax = count);
        RegionKind kind = SnapKind;
        DeviationMode mode = Mode;
        // A map of another mode yields no places for this tab.
        if (last.Mode != mode)
        {
            ShowHint($"The map shown is not a {TabLabel(mode)} yet.");
            done?.Invoke(0);
            return;
        }
        // Takes the first places of the chosen kind in the map's order, at most the number typed.
        List<DeviationRegion> places = last.Regions!.Where(r => r.Kind == kind).Take(count).ToList();
        if (places.Count == 0)
        {
            ShowHint("No place of this colour in the last map.");
            done?.Invoke(0);
            return;
        }
        // Set before the first redraw so the buttons are disabled while the run lasts.
        snapping = true;
        RenderSnapshots();
        Directory.CreateDirectory(SnapFolder);
        int taken = 0, number = 0;
        List<DeviationSnapshot> mine = Mine;
        // Numbers continue after this tab's highest: existing 1, 2 and 5 give 6 next.
        int next = mine.Count == 0 ? 1 : mine.Max(s => s.Number) + 1;

        // One place per call: show it, wait, capture, store, then queue the next call; the run
        // ends when every picked place was tried.
        void TakeNext()
        {
            // Finished: the marker is cleared, the whole list is saved once, and done receives the
            // count taken.
            if (taken >= places.Count)
            {
                Host!.ShowMarker(null, null, false);
                snapping = false;
                CloudFiles.Save(SnapPath, List);
                RenderSnapshots();
                ShowHint($"{TabLabel(mode)}: {number} snapshot(s) of {RegionViews.KindName(kind).ToLowerInvariant()} places taken.");
                Log.Write($"deviation snapshots: {number} of {places.Count} {kind} place(s) taken");
                done?.Invoke(number);
                return;
            }
            // taken counts places tried, number counts snapshots stored; here each try stores one,
            // with or without a picture.
            DeviationRegion place = places[taken++];
            ShowHint($"Snapshot {taken} of {places.Count}...");
            DeviationSnapshot snapshot = new()
            {
                Number = next++,
                Kind = place.Kind,
                Points = place.Points,
                MaxMm = place.MaxMm,
                MeanMm = place.MeanMm,
                MinX = place.MinX,
                MinY = place.MinY,
                MinZ = place.MinZ,
                MaxX = place.MaxX,
                MaxY = place.MaxY,
                MaxZ = place.MaxZ,
                TakenUtc = DateTime.UtcNow,
                MapName = last!.MapName,
                ElementIds = place.ElementIds?.ToList() ?? [],
                ElementsText = place.ElementsText,
                Mode = mode,
            };
            ShowRegion(place, bytes =>
            {
                if (bytes is not null)
                {
                    // Name from mode, three-digit number and local time, for example a Heat
                    // snapshot 7 becomes heat-007- followed by the date and time.
                    snapshot.Picture = $"{mode.ToString().ToLowerInvariant()}-{snapshot.Number:000}-{DateTime.Now:yyyyMMdd-HHmmss}.png";
                    try
                    {
                        File.WriteAllBytes(Path.Combine(SnapFolder, snapshot.Picture), bytes);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("deviation snapshots: picture not saved: " + ex.Message);
                        snapshot.Picture = null; // the result card keeps its text; no thumbnail or export picture
                    }
                }
                List.Items.Add(snapshot);
                number++;
                RenderSnapshots();
                // Queued on the dispatcher so this callback returns before the next place starts.
                Dispatcher.BeginInvoke(new Action(TakeNext));
            });
        }
        TakeNext();
    }

    /// <summary>Show this place in the 3D view.</summary>
    private void GoTo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SnapshotRow row } || Host is null)
            return;
        // Shows the place again without taking a picture.
        ShowRegion(row.Snapshot.Region, null);
        ShowHint($"Place {row.Snapshot.Number} shown in the 3D view, its elements selected.");
    }

    /// <summary>Show the deviation view for a place and optionally capture it.
    /// <paramref name="onShot"/> receives the bytes.</summary>
    private void ShowRegion(DeviationRegion place, Action<byte[]?>? onShot)
    {
        // Both the view and the capture go through the host's callbacks, so ShowRegion returns
        // before the view changes.
        Host!.ShowMarker(null, null, false); // clear a stale picture circle
        Host.Restore(new Viewpoint { Id = "deviation-place", Name = "Deviation place", Camera = RegionViews.CameraFor(place) }, error =>
        {
            // A view that failed is logged and shown, but the picture is still attempted.
            if (error is not null)
            {
                Log.Write("deviation snapshots: view not shown: " + error);
                ShowHint(error);
            }
            if (onShot is null)
                return;
            // Waits the configured picture delay, clamped at zero, so the view can redraw before
            // the capture.
            DispatcherTimer wait = new() { Interval = TimeSpan.FromMilliseconds(Math.Max(0, LorreNiaSettings.Load().GapPictureDelayMs)) };
            wait.Tick += (_, _) =>
            {
                // Stopped at its first tick, so each timer captures once.
                wait.Stop();
                Host.Capture(r =>
                {
                    if (r is not null && r.Error is not null)
                        Log.Write("deviation snapshots: picture not taken: " + r.Error);
                    // onShot gets null when there is no capture result or it reports an error.
                    onShot(r is null || r.Error is not null ? null : r.Shot);
                });
            };
            wait.Start();
        });
    }

    /// <summary>
    /// Opens the picture viewer over every row in the list, starting at the row clicked.
    /// </summary>
    private void Shot_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SnapshotRow row)
            return;
        // Falls back to an empty list if the rows were not set by RenderSnapshots.
        IList<SnapshotRow> rows = Sheets.ItemsSource as IList<SnapshotRow> ?? new List<SnapshotRow>();
        List<ViewerImage> all = rows
            .Select(r => new ViewerImage { Title = $"{r.Snapshot.Number}  {r.KindText}  {r.MaxText}", Load = () => r.Picture })
            .ToList();
        RevitBoard.Ui.ImageViewer.Show(this, all, Math.Max(0, rows.IndexOf(row)));
    }

    /// <summary>Delete all of this window's snapshots (and their pictures).</summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        int count = Mine.Count;
        // Nothing to delete, or the user did not press OK: nothing changes.
        if (count == 0 || MessageBox.Show(this, $"Delete the {count} snapshot(s) of the {TabLabel(Mode)} and their pictures?",
                "TormeTia", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        ClearSnapshots();
    }

    /// <summary>Delete all of this window's snapshots and their pictures.</summary>
    public void ClearSnapshots()
    {
        // Mine is a separate list, so removing from List.Items inside this loop is allowed.
        foreach (DeviationSnapshot snapshot in Mine)
        {
            try { if (snapshot.Picture is not null) File.Delete(Path.Combine(SnapFolder, snapshot.Picture)); }
            catch { /* a picture already gone */ }
            List.Items.Remove(snapshot);
        }
        // With no snapshots left for any tab, null is saved in place of an empty list.
        CloudFiles.Save(SnapPath, List.Items.Count == 0 ? null : List);
        RenderSnapshots();
        ShowHint($"{TabLabel(Mode)}: snapshots deleted.");
    }

    /// <summary>Save this tab's snapshots as an Excel workbook.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Default name uses the tab, the model name made file-safe (or "model" without one) and
        // today's date.
        SaveFileDialog dialog = new()
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"Deviation places - {TabLabel(Mode)} - {BoardLibrary.SafeName(Linked?.Name ?? "model")} - {DateTime.Now:yyyy-MM-dd}.xlsx",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            ExportSnapshots(dialog.FileName);
            ShowHint("Saved " + dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Not saved: " + ex.Message, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>One row per snapshot: its picture, then its facts.</summary>
    public void ExportSnapshots(string path)
    {
        XlsxSheet sheet = new() { Name = TabLabel(Mode) };
        sheet.Headers.AddRange(["#", "Picture", "Place", "Elements", "Points", "Largest (mm)",
            "Mean (mm)", "Size (m)", "Centre X, Y, Z (m)", "Map", "Taken"]);
        sheet.Widths.AddRange([40, 250, 110, 260, 70, 90, 80, 110, 160, 230, 120]);
        foreach (DeviationSnapshot s in Mine)
        {
            SnapshotRow row = new() { Snapshot = s };
            XlsxCell cell = new();
            string? picturePath = s.Picture is null ? null : Path.Combine(SnapFolder, s.Picture);
            // Loaded only to read the picture's pixel size; the cell itself gets the file's bytes.
            BitmapSource? picture = Load(s);
            if (picture is not null && File.Exists(picturePath))
            {
                // Pictures are 240 wide and keep their aspect: 1200 × 800 pixels gives 160 high.
                int width = 240;
                cell.Pictures.Add(new XlsxPicture
                {
                    Bytes = File.ReadAllBytes(picturePath), Width = width,
                    Height = (int)Math.Round(picture.PixelHeight * width / (double)picture.PixelWidth),
                });
            }
            // Centres are converted from feet to metres: (10 + 20) / 2 feet is 4.57 m.
            const double foot = 0.3048;
            sheet.Rows.Add(new List<XlsxCell>
            {
                new() { Text = s.Number.ToString() },
                cell,
                new() { Text = row.KindText },
                new() { Text = row.ElementsText },
                new() { Text = s.Points.ToString() },
                new() { Text = s.Kind == RegionKind.Missing ? "" : s.MaxMm.ToString("0") },
                new() { Text = s.Kind == RegionKind.Missing ? "" : s.MeanMm.ToString("0") },
                new() { Text = row.SizeText },
                new() { Text = $"{(s.MinX + s.MaxX) / 2 * foot:0.00}, {(s.MinY + s.MaxY) / 2 * foot:0.00}, {(s.MinZ + s.MaxZ) / 2 * foot:0.00}" },
                new() { Text = s.MapName },
                new() { Text = s.TakenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") },
            });
            // Rows with a picture are 8 taller than the picture; others get the default 22.
            sheet.Heights.Add(cell.Pictures.Count > 0 ? cell.Pictures[0].Height + 8 : 22);
        }
        XlsxWriter.Write(path, sheet);
    }
    /// <summary>
    /// Returns null for no picture name, no file, or any read error.
    /// </summary>
    private BitmapSource? Load(DeviationSnapshot snapshot)
    {
        try
        {
            string? path = snapshot.Picture is null ? null : Path.Combine(SnapFolder, snapshot.Picture);
            if (path is null || !File.Exists(path))
                return null;
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole file now, so the file is not held open and ClearSnapshots can
            // delete it later.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            // Frozen so the image can be used from another thread.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Display wrapper for a snapshot in the list, the viewer and the export.
    /// </summary>
    public sealed class SnapshotRow
    {
        public DeviationSnapshot Snapshot { get; set; } = null!;
        public BitmapSource? Picture { get; set; }
        public string NumberText => Snapshot.Number.ToString();
        public string KindText => RegionViews.KindName(Snapshot.Kind);
        public string PointsText => Snapshot.Points.ToString("N0");
        /// <summary>
        /// Missing places have no largest or mean deviation, so these texts are empty for them.
        /// </summary>
        public string MaxText => Snapshot.Kind == RegionKind.Missing ? "" : $"{Snapshot.MaxMm:+0;-0;0} mm";
        public string MeanText => Snapshot.Kind == RegionKind.Missing ? "" : $"{Snapshot.MeanMm:+0;-0;0} mm";
        /// <summary>
        /// Box sizes in metres from the place's extents in feet.
        /// </summary>
        public string SizeText => $"{(Snapshot.MaxX - Snapshot.MinX) * 0.3048:0.0} × {(Snapshot.MaxY - Snapshot.MinY) * 0.3048:0.0} × {(Snapshot.MaxZ - Snapshot.MinZ) * 0.3048:0.0}";
        /// <summary>
        /// A Missing place with no element text shows "(not modelled)"; others show their text or
        /// nothing.
        /// </summary>
        public string ElementsText => !string.IsNullOrEmpty(Snapshot.ElementsText) ? Snapshot.ElementsText
            : Snapshot.Kind == RegionKind.Missing ? "(not modelled)" : "";
    }

    private void DebouncedRecolour(object? sender, System.EventArgs e)
    {
        // Stopped first so one burst of edits gives one recolour, not one every 700 ms.
        recolourTimer?.Stop();
        Recolour();
    }
}
