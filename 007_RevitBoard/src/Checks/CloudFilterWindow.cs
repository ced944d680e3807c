/*
 * Shows a tool window where the user picks object kinds and noise removal, asks the viewpoint host
 * to build a filtered point cloud, and keeps the latest result on disk per model. The host, the
 * model context and the single reusable window are static, so ShowSingle, SetModelContext and
 * ModelClosing steer whichever window is open. Option edits go through Change into the stored
 * settings. BuildRequest turns ticks and stored options into a request, and RunFilter sends it and
 * saves the result; RemoveFiltered undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>
    /// Makes a filtered point cloud from the scans: the kinds of objects to keep, noise removal and colouring by kind,
    /// with the last result remembered per model.
    /// </summary>
    public partial class CloudFilterWindow : Ui.ToolWindow
    {
        /// <summary>
        /// The window made by ShowSingle, or null when none is open. Only that same window clears
        /// it in Window_Closed.
        /// </summary>
        private static CloudFilterWindow openWindow;
        /// <summary>
        /// Shared by every instance; ShowSingle, and a constructor given a host or context,
        /// overwrite them.
        /// </summary>
        private static ModelContext modelContext;
        private static IViewpointHost viewpointHost;

        /// <summary>
        /// Host and context are updated first either way, so a reused window reloads when the model
        /// changed. An open window is restored from minimised and focused rather than duplicated.
        /// </summary>
        public static CloudFilterWindow ShowSingle(IntPtr owner, ModelContext context, IViewpointHost host)
        {
            viewpointHost = host;
            SetModelContext(context);
            if (openWindow != null)
            {
                if (openWindow.WindowState == WindowState.Minimized) openWindow.WindowState = WindowState.Normal;
                openWindow.Activate();
                return openWindow;
            }
            var w = new CloudFilterWindow(true);
            if (owner != IntPtr.Zero) new WindowInteropHelper(w) { Owner = owner };
            w.Show();
            return w;
        }

        public static void SetModelContext(ModelContext context)
        {
            // An unchanged context returns early, so nothing reloads.
            if (ModelContext.Same(modelContext, context)) return;
            modelContext = context;
            openWindow?.Reload();
        }

        public static void ModelClosing(string key)
        {
            // Clears the context only when the closing model is the current one; a null key
            // changes nothing.
            if (key != null && modelContext?.Key == key) SetModelContext(null);
        }

        /// <summary>
        /// Rebuilt by ShowSettings, one checkbox per kind in ObjectFinder.Kinds; BuildRequest and
        /// Tick read it.
        /// </summary>
        private readonly Dictionary<ObjectKind, CheckBox> kindChecks = new Dictionary<ObjectKind, CheckBox>();
        /// <summary>
        /// False for windows not made by ShowSingle: they never become openWindow, and Change never
        /// saves for them.
        /// </summary>
        private readonly bool persist;
        /// <summary>
        /// Last successful result for the current model, read from LastPath on load and cleared by
        /// RemoveFiltered.
        /// </summary>
        private FilterResult last;
        /// <summary>
        /// Set while a filter runs; RunFilter drops calls until the host's callback clears it.
        /// </summary>
        private bool busy;

        /// <summary>
        /// ShowSettings indexes this with each kind in ObjectFinder.Kinds, so a kind missing here
        /// throws.
        /// </summary>
        private static readonly Dictionary<ObjectKind, string> KindTips = new Dictionary<ObjectKind, string>
        {
            [ObjectKind.Column] = "Standing most of the storey, at most 1.5 m across",
            [ObjectKind.Wall] = "Upright flat surfaces 1.5 m high and 0.9 m long or more",
            [ObjectKind.Ceiling] = "Large level surfaces in the upper half of the storey",
            [ObjectKind.Floor] = "Large level surfaces in the lower half of the storey",
            [ObjectKind.Pipe] = "Round runs up to 250 mm across (risers too)",
            [ObjectKind.Duct] = "Round runs over 250 mm, rectangular runs 1.5 m or more above the floor",
            [ObjectKind.CableTray] = "Flat runs at most 160 mm high and 1.5 times as wide, 1.5 m or more above the floor",
            [ObjectKind.Stair] = "Three treads or more rising 110-230 mm each, and what is under them",
            [ObjectKind.Railing] = "Thin see-through rails from the floor or stair up to 0.7-1.35 m, handrails",
            [ObjectKind.Light] = "On the ceilings: lit fittings, round downlights 70-300 mm, 600 x 600 / 1200 x 300 panels and strips level with the ceiling",
            [ObjectKind.AirTerminal] = "On the ceilings: grilles and diffusers 150-1300 mm (openings, louvres, cones), slot diffusers",
            [ObjectKind.Sprinkler] = "On the ceilings: small heads up to 75-95 mm hanging below it",
            [ObjectKind.Detector] = "On the ceilings: round domes 75-180 mm (smoke / heat detectors), speakers, cameras",
        };

        /// <summary>
        /// InitializeComponent runs first so the named controls exist before ShowSettings fills
        /// them. The last result is only loaded later, by Reload on Loaded.
        /// </summary>
        public CloudFilterWindow(bool persist, IViewpointHost host = null, ModelContext context = null)
        {
            InitializeComponent();
            this.persist = persist;
            if (host != null) viewpointHost = host;
            if (context != null) modelContext = context;
            if (persist) openWindow = this;
            SetUpWindow("cloud-filter-window", 720, 760, persist);

            ShowSettings(LorreNiaSettings.Load());
            var m = LorreNiaSettings.Load();
            OptionRows.Number(OptionsPanel, "Read the scan every", m.FindReadSpacingMm, "mm", 2, 100, SetReadSpacing,
                "Finer: more detail and small pipes, slower; coarser: larger areas", 170);
            OptionRows.Number(OptionsPanel, "Under the ceilings (devices) every", m.FindDeviceSpacingMm, "mm", 2, 20,
                SetDeviceSpacing, "Lights, air terminals, sprinklers, detectors: the band under the ceilings is read again this fine (coarser only past 'At most')", 170);
            OptionRows.Number(OptionsPanel, "At most", m.FindMaxPoints, "points", 10000, 30000000, SetMaxPoints, null, 170);
            OptionRows.Check(OptionsPanel, "Keep the points read (for tuning, one file)", m.FindKeepPoints, SetKeepPoints,
                "Saves the points of the next Filter in %APPDATA%\\TormeTia\\Check\\logs (tens of MB) so TormeTia can tune the rules on your scan");
            OptionRows.Check(OptionsPanel, "Hide the scans while the filtered cloud is shown", m.DevHideOriginals, SetHideOriginals,
                "Temporary Hide: this computer and this session only");

            Closed += Window_Closed;
            Loaded += Window_Loaded;
        }

        public FilterResult LastFiltered => last;

        /// <summary>
        /// Per-model file, so each model remembers its own last filter.
        /// </summary>
        private string LastPath => CloudFiles.Mine(modelContext, "PointFilter", "last-filter");

        private void Reload()
        {
            ModelName.Text = modelContext == null ? "No model" : modelContext.Name;
            last = CloudFiles.Load<FilterResult>(LastPath);
            ShowResult();
        }

        private void Change(Action<LorreNiaSettings> f)
        {
            if (!persist) return;
            // Non-persisting windows return above. Otherwise this edits a copy of the loaded
            // settings and saves it whole, once per change.
            var s = LorreNiaSettings.Load().Copy();
            f(s);
            s.Save();
        }

        private void ShowSettings(LorreNiaSettings m)
        {
            // FindKinds is a comma list of enum names. Null counts as empty, blanks are dropped
            // and names are trimmed, so "Wall, Pipe" ticks Wall and Pipe.
            var on = new HashSet<string>((m.FindKinds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()));
            KindsGrid.Children.Clear();
            kindChecks.Clear();
            foreach (var k in ObjectFinder.Kinds)
            {
                var c = new CheckBox
                {
                    Content = ObjectFinder.Name(k), IsChecked = on.Contains(k.ToString()),
                    ToolTip = KindTips[k], Margin = new Thickness(0), FontSize = 13,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                kindChecks[k] = c;
                // The colour each kind is given when the clouds are coloured by kind.
                var row = new DockPanel { Margin = new Thickness(0, 3, 12, 3) };
                var swatch = OptionRows.ColourButton(m.KindColour(k), w => Change(s => s.SetKindColour(k, w)),
                    "Its colour when Colour by kind is on");
                // Docked right and added before the checkbox, so the checkbox, as last child,
                // fills the rest of the row.
                DockPanel.SetDock(swatch, System.Windows.Controls.Dock.Right);
                row.Children.Add(swatch);
                row.Children.Add(c);
                KindsGrid.Children.Add(row);
            }
            NoiseCheck.IsChecked = m.FindNoise;
            // Clamped to the slider's 1 to 5 range: a stored 0 shows as 1, a stored 7 as 5.
            NoiseSlider.Value = Math.Max(1, Math.Min(5, m.FindNoiseLevel));
            ColourByKindCheck.IsChecked = m.FindColourByKind;
            ShowNoiseLevel();
        }

        private void NoiseSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            ShowNoiseLevel();
            // Moving the slider after load also ticks Remove noise; the IsLoaded check stops the
            // constructor's value from doing so.
            if (IsLoaded) NoiseCheck.IsChecked = true;
        }

        private void ShowNoiseLevel()
        {
            // The null checks cover ValueChanged firing while the XAML is still loading. Slider
            // values 1 to 5 map to Names indexes 0 to 4, so 3 shows Names[2].
            if (NoiseLevelText != null && NoiseSlider != null) NoiseLevelText.Text = PointNoise.Names[(int)NoiseSlider.Value - 1];
        }

        private void All_Click(object s, RoutedEventArgs e)
        {
            foreach (var c in kindChecks.Values) c.IsChecked = true;
        }

        private void None_Click(object s, RoutedEventArgs e)
        {
            foreach (var c in kindChecks.Values) c.IsChecked = false;
        }

        public void Tick(params ObjectKind[] kinds)
        {
            // Ticks exactly the given kinds and unticks the rest; no arguments unticks all.
            foreach (var p in kindChecks) p.Value.IsChecked = kinds.Contains(p.Key);
        }

        private FilterRequest BuildRequest()
        {
            var kinds = kindChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
            bool noise = NoiseCheck.IsChecked == true;
            // With no kind and no noise removal, the user is told and null is returned, so
            // Filter_Click does nothing.
            if (kinds.Count == 0 && !noise)
            {
                MessageBox.Show(this, "Tick Remove noise, or at least one kind of object.", "TormeTia",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            int noiseLevel = (int)NoiseSlider.Value;
            bool colourByKind = ColourByKindCheck.IsChecked == true;
            // Noise choices are saved before settings are read back, so m2 has them plus the
            // option rows' latest values. In a non-persisting window, m2 is only what is stored.
            Change(m => { m.FindNoise = noise; m.FindNoiseLevel = noiseLevel; m.FindColourByKind = colourByKind; });
            var m2 = LorreNiaSettings.Load();
            // KindColours holds one entry per enum value 0 to 13, positioned by the kind's number.
            var q = new FilterRequest
            {
                Folder = CloudFiles.BoardsFolder(modelContext),
                Kinds = kinds,
                ReadSpacingMm = m2.FindReadSpacingMm,
                DeviceSpacingMm = m2.FindDeviceSpacingMm,
                MaxPoints = m2.FindMaxPoints,
                HideOriginals = m2.DevHideOriginals,
                KeepPoints = m2.FindKeepPoints,
                Noise = noise,
                NoiseLevel = noiseLevel,
                ColourByKind = colourByKind,
                KindColours = Enumerable.Range(0, 14).Select(k => LorreNiaSettings.Rgb(m2.KindColour((ObjectKind)k), 0xB0B0B0)).ToList(),
                Author = BoardSettings.Load().EffectiveDisplayName,
                UserTag = BoardLibrary.SafeName(ViewpointStore.MyId),
            };
            // Ticked kinds are stored only once the request is valid, so a rejected click keeps
            // the earlier ticks.
            Change(m => m.FindKinds = string.Join(",", kinds));
            return q;
        }

        private void Filter_Click(object s, RoutedEventArgs e)
        {
            var q = BuildRequest();
            if (q != null) RunFilter(q);
        }

        public void RunFilter(FilterRequest q, Action<FilterResult> done = null)
        {
            // With no host, or a filter already running, the call is dropped and done is never
            // invoked.
            if (viewpointHost == null || busy) return;
            busy = true;
            FilterButton.IsEnabled = RemoveButton.IsEnabled = false;
            BusyText.Text = "Reading the scan and filtering it... (Revit is busy for a while with large scans)";
            // The current cloud's id goes out as Replace. previous keeps the result as it was at
            // the start, so its hidden scans can be merged later.
            q.Replace = last?.CloudId;
            var previous = last;
            viewpointHost.MakeFilteredCloud(q, r =>
            {
                busy = false;
                FilterButton.IsEnabled = RemoveButton.IsEnabled = true;
                BusyText.Text = "";
                // On error, last is left unchanged, so the earlier cloud and its Remove button
                // remain.
                if (r.Error != null)
                {
                    StatusText.Text = r.Error;
                    MessageBox.Show(this, r.Error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    done?.Invoke(r);
                    return;
                }
                // Hidden scans accumulate without duplicates: previous {A, B} and new {B, C} give
                // {A, B, C}. r.HiddenClouds must not be null.
                r.HiddenClouds = (previous?.HiddenClouds ?? new List<string>()).Union(r.HiddenClouds).ToList();
                last = r;
                CloudFiles.Save(LastPath, last);
                // Deletes this user's older "filtered" files, passing the new path again as the
                // last argument. The returned count feeds the status line.
                int old = r.FilePath == null ? 0 : CloudFiles.DeleteMine(r.FilePath, "filtered", q.UserTag, r.FilePath);
                ShowResult();
                // Milliseconds are shown as seconds to one decimal, so 2345 ms reads 2.3 s.
                StatusText.Text = $"\"{r.CloudName}\" made in {r.Milliseconds / 1000.0:0.0} s: {r.Kept:N0} points." +
                           (old > 0 ? $" {old} older file(s) of yours deleted." : "");
                done?.Invoke(r);
            });
        }

        private void Remove_Click(object s, RoutedEventArgs e)
        {
            RemoveFiltered();
        }

        public void RemoveFiltered(Action<string> done = null)
        {
            if (viewpointHost == null) return;
            // Sends the current cloud and every older one, skipping null or empty ids. With no
            // result, an empty list is still sent.
            var ids = last == null ? new List<string>()
                : last.Older.Concat(new[] { last.CloudId }).Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Captured before the callback clears last.
            var path = last?.FilePath;
            viewpointHost.RemoveLorreNiaClouds(ids, err =>
            {
                if (err == null)
                {
                    // Unlike RunFilter, this passes null as the last argument.
                    int old = path == null ? 0 : CloudFiles.DeleteMine(path, "filtered", BoardLibrary.SafeName(ViewpointStore.MyId), null);
                    last = null;
                    CloudFiles.Save<FilterResult>(LastPath, null);
                    ShowResult();
                    StatusText.Text = "Filtered cloud removed; the scans are shown again." + (old > 0 ? $" {old} file(s) deleted." : "");
                }
                else StatusText.Text = err;
                // done gets null on success and the error text otherwise; on error, last is kept.
                done?.Invoke(err);
            });
        }

        private void ShowResult()
        {
            var r = last;
            // Only a result without error and with a cloud id counts. Remove also stays disabled
            // while busy.
            bool has = r != null && r.Error == null && !string.IsNullOrEmpty(r.CloudId);
            ResultBox.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            RemoveButton.IsEnabled = has && !busy;
            if (!has) return;
            // Kept of 0 or less falls back to AfterModel. A zero Read shows 0 % instead of
            // dividing by zero; 250,000 kept of 1,000,000 shows as 25 %.
            int kept = r.Kept > 0 ? r.Kept : r.AfterModel;
            double pct = r.Read == 0 ? 0 : 100.0 * kept / r.Read;
            KeptText.Text = $"{kept:N0} points kept of {r.Read:N0} read ({pct:0.#} %)";
            StepsText.Text = r.Steps;
            ResultText.Text = $"\"{r.CloudName}\" from {r.Region}." + (r.HiddenClouds.Count > 0 ? " The scans are hidden for now on this computer." : "") +
                       " Deviation Map and Cloud Colours use it like a scan.";
        }

        private void SetReadSpacing(double v) => Change(m => m.FindReadSpacingMm = v);

        private void SetDeviceSpacing(double v) => Change(m => m.FindDeviceSpacingMm = v);

        /// <summary>
        /// Truncated to int, so 150000.9 is stored as 150000.
        /// </summary>
        private void SetMaxPoints(double v) => Change(m => m.FindMaxPoints = (int)v);

        private void SetKeepPoints(bool v) => Change(m => m.FindKeepPoints = v);

        private void SetHideOriginals(bool v) => Change(m => m.DevHideOriginals = v);

        private void Window_Closed(object s, EventArgs e)
        {
            // Only the shared window clears the reference, so closing a non-persisting window
            // leaves it in place.
            if (ReferenceEquals(openWindow, this)) openWindow = null;
        }

        private void Window_Loaded(object s, RoutedEventArgs e)
        {
            Reload();
        }
    }
}
