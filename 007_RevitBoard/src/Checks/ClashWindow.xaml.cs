/*
 * Runs a window that keeps clash sessions for the model open in the host: each session sets two
 * groups of categories against each other, the host runs it, and the clashes found are merged into
 * stored issues that can be listed, filtered, noted and exported. Static fields hold the one
 * persisting window, the host and the current model context, so calls from the host reach that
 * window. Refresh ties the window to a ClashStore in the model's boards folder. RunTests walks the
 * sessions one by one through host callbacks, then Merge and CaptureNext update and add issues,
 * and Finish turns the buttons back on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>Clash detection of the LorreNia board: what against what, hard clashes and clearances.</summary>
    public partial class ClashWindow
    {
        /// <summary>
        /// Only the first this many new clashes of one run get a picture; CaptureNext saves the
        /// rest without one, so with 200 new clashes numbers 151 to 200 have none.
        /// </summary>
        private const int ClashMaxPictures = 150;
        /// <summary>The first item of the "what against what" lists.</summary>
        private const string AllCategories = "All categories";
        /// <summary>
        /// Red marks hard clashes and sessions with open clashes; both brushes are frozen by Brush,
        /// so the static instances can be shared by every row.
        /// </summary>
        private static readonly Brush IssueBrush = Brush(229, 72, 77);
        /// <summary>
        /// Amber marks clearance clashes, in the detail dot and in the row's KindBrush.
        /// </summary>
        private static readonly Brush ClearanceBrush = Brush(245, 165, 36);
        /// <summary>What the Results list can be limited to.</summary>
        private static readonly string[] Filters = new[] { "Open", "New", "Active", "Approved", "Resolved", "All" };

        /// <summary>
        /// The window made with persist set; ShowSingle brings it back instead of making a second
        /// one, and Closed clears it.
        /// </summary>
        private static ClashWindow single;
        /// <summary>
        /// Only a persisting window loads and saves its position and size under "clash-window".
        /// </summary>
        private readonly bool persistWindow;
        /// <summary>
        /// Static so that the host set through ShowSingle or a constructor is seen by every
        /// instance; null disables running, going to views and reading categories.
        /// </summary>
        private static IViewpointHost host;
        private readonly GapPrefs windowPrefs;
        /// <summary>
        /// Reloaded on each Refresh and after the settings dialog closes, so the boards folder and
        /// display name follow edits made elsewhere.
        /// </summary>
        private BoardSettings boardSettings;
        /// <summary>
        /// Null while no saved model is open; Refresh swaps it when the model's clash folder
        /// changes.
        /// </summary>
        private ClashStore store;
        /// <summary>
        /// Replaced by the store's saved setup on each store change; every edit of a session goes
        /// back to disk through SaveSetup.
        /// </summary>
        private ClashSetup setup = new ClashSetup();
        /// <summary>
        /// Static like host, so SetModelContext can change it before any window exists; null means
        /// no model.
        /// </summary>
        private static ModelContext context;
        /// <summary>
        /// The issue shown in the detail pane; SaveNote, SetStatus and the picture buttons act on
        /// it.
        /// </summary>
        private ClashIssue selectedIssue;
        /// <summary>
        /// Raised while code fills lists and fields, so the selection, kind, number and note
        /// handlers ignore the changes they trigger.
        /// </summary>
        private bool loading;
        /// <summary>
        /// True from the start of RunTests until Finish; blocks a second run and a picture retake
        /// meanwhile.
        /// </summary>
        private bool running;
        /// <summary>
        /// True only while a marker this window put up is shown in the host, so MarkerDown hides it
        /// at most once.
        /// </summary>
        private bool markerDown;
        private WindowFit fit;
        /// <summary>
        /// Id of the clash GoTo is carrying the host to; cleared in the callback, so clicks in
        /// between are ignored.
        /// </summary>
        private string markerId;
        private ClashTest selected;
        /// <summary>
        /// Remembers which tab to show again when the selected session changes; any value other
        /// than "Tests" shows Results.
        /// </summary>
        private string resultsTab = "Results";

        /// <summary>One window, shown in front of Revit.</summary>
        public static ClashWindow ShowSingle(IntPtr owner, ModelContext context, IViewpointHost host)
        {
            // Host and context are set before the reuse check, so an existing window also picks up
            // a new host and model.
            ClashWindow.host = host;
            // Refreshes the existing window when the model differs from the one it shows.
            SetModelContext(context);
            if (single != null)
            {
                // Restored from the taskbar first, since Activate alone leaves a minimized window
                // minimized.
                if (single.WindowState == WindowState.Minimized) single.WindowState = WindowState.Normal;
                single.Activate();
                return single;
            }
            // The host and context passed in are already in the static fields, so the constructor
            // gets nulls and keeps them.
            var window = new ClashWindow(true, null, null);
            // Makes the host window the owner, so this window stays above it and minimizes with
            // it; a zero handle leaves it unowned.
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window) { Owner = owner };
            window.Show();
            return window;
        }

        /// <summary>Called by the host each time the active model changes or its document changes.</summary>
        public static void SetModelContext(ModelContext context)
        {
            // Nothing happens when ModelContext.Same reports the same model, so repeated host
            // calls do not reload the store.
            if (ModelContext.Same(ClashWindow.context, context)) return;
            ClashWindow.context = context;
            // Only the persisting window is refreshed; a window made with persist false keeps the
            // store it already has.
            single?.Refresh();
        }

        /// <summary>Called by the host when a model closes.</summary>
        public static void ModelClosing(string key)
        {
            // A null key never matches, so it leaves the current model alone.
            if (key == null) return;
            // Only the model the window shows is dropped; closing any other model is ignored.
            if (context?.Key == key) SetModelContext(null);
        }

        /// <summary>
        /// persist decides whether this becomes the single window and whether its bounds are kept;
        /// host and context, when given, replace the shared static ones.
        /// </summary>
        public ClashWindow(bool persist, IViewpointHost host = null, ModelContext context = null)
        {
            InitializeComponent();
            OwnerFocus.Attach(this);
            persistWindow = persist;
            if (host != null) ClashWindow.host = host;
            if (context != null) ClashWindow.context = context;
            // A non-persisting window starts from default preferences and never saves them.
            windowPrefs = persist ? BoundarySettings.Load("clash-window", 1100) : new GapPrefs();
            boardSettings = BoardSettings.Load();
            if (persist) single = this;
            ApplyToolTheme();
            // The handler on this static event keeps the window reachable, so Closed removes it
            // again.
            Theme.ToolThemeChanged += ApplyToolTheme;
            FilterBox.ItemsSource = Filters;
            // Index 0 is "Open", so the Results list starts with open clashes only.
            FilterBox.SelectedIndex = 0;
            FillOptions();
            // RestoreWindow creates the WindowFit that Finish and MaxRestore use later, so it must
            // run before the window can close.
            RestoreWindow();
            // Closing saves the pending note, hides the marker and stores the bounds.
            Closing += Finish;
            Closed += (_, __) =>
            {
                Theme.ToolThemeChanged -= ApplyToolTheme;
                if (single == this) single = null;
            };
            // The hint shows only while the note box is empty.
            NoteBox.TextChanged += (_, __) => NoteHint.Visibility = NoteBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The first Refresh waits for Loaded, so the store is opened once the named controls
            // are in place.
            Loaded += (_, __) => Refresh();
        }

        /// <summary>The session of the current model.</summary>
        public ClashStore Store => store;

        /// <summary>The current model's tests and their selection.</summary>
        public ClashSetup Setup => setup;

        /// <summary>The rows shown in the Results list.</summary>
        public IReadOnlyList<ClashRow> Rows =>
            (RowsList.ItemsSource as ListCollectionView)?.Cast<ClashRow>().ToList() ?? new List<ClashRow>();

        /// <summary>
        /// The folder the clash store lives under; null when there is no model or it has never been
        /// saved, and then no store is opened.
        /// </summary>
        private string BoardsFolder
        {
            get
            {
                var current = context;
                if (current == null || current.IsUnsaved) return null;
                // A folder set on the context wins over the one recorded in the board settings for
                // the model's key.
                if (!string.IsNullOrEmpty(current.BoardsFolder)) return current.BoardsFolder;
                return boardSettings.Model(current.Key, false)?.Folder;
            }
        }

        /// <summary>
        /// Opens the store of the current model when its folder has changed, and refreshes the
        /// labels, Run button and last-run line in any case.
        /// </summary>
        private void Refresh()
        {
            // The note of the shown issue is saved first, while the old store is still in place.
            SaveNote();
            boardSettings = BoardSettings.Load();
            var folder = BoardsFolder;
            ModelLabel.Text = context == null ? "No model" : context.Name;
            // The store is kept when its root equals the folder's "Clash" subfolder, compared
            // without case; with no folder a missing store is made again each time, which leaves
            // it null.
            if (store == null || folder == null || !string.Equals(store.Root, Path.Combine(folder, "Clash"), StringComparison.OrdinalIgnoreCase))
            {
                // A marker from the previous model is hidden before its store is dropped.
                MarkerDown();
                store = folder == null ? null : new ClashStore(folder);
                store?.Load();
                setup = store?.LoadSetup() ?? new ClashSetup();
                // Clashes whose session is gone from the setup are removed; only a positive count
                // is reported.
                var removed = store?.RemoveOrphans(setup) ?? 0;
                if (removed > 0) Note($"{removed} clash(es) of deleted tests removed (they belonged to no session).");
                selected = null;
                selectedIssue = null;
                FillTests();
                FillOpen();
                // Categories are read from the host quietly when the setup already has some, and
                // with messages when it has none yet.
                if (store != null && host != null) FillCategories(setup.Categories.Count > 0);
                // A model that already has clashes opens on the Results tab.
                if (store != null && store.Issues.Count > 0) ShowTab("Results");
            }
            // The Run button needs a store, a host and no run going on.
            RunSessionButton.IsEnabled = store != null && host != null && !running;
            FillLast();
        }

        /// <summary>Shows the Tests or the Results tab.</summary>
        public void ShowTab(string tab)
        {
            // Any value other than "Tests", null included, shows the Results tab.
            resultsTab = tab == "Tests" ? "Tests" : "Results";
            var results = resultsTab == "Results";
            var hasTest = selected != null;
            TestsTabButton.IsChecked = !results;
            ResultsTabButton.IsChecked = results;
            // With no session selected both views are collapsed and only the hint shows.
            TestView.Visibility = hasTest && !results ? Visibility.Visible : Visibility.Collapsed;
            ResultsView.Visibility = hasTest && results ? Visibility.Visible : Visibility.Collapsed;
            NoTestsHint.Visibility = hasTest ? Visibility.Collapsed : Visibility.Visible;
            // Hidden rather than collapsed, so the filter panel keeps its space and the header
            // does not shift between tabs.
            FilterPanel.Visibility = hasTest && results ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// The tab buttons carry "Tests" or "Results" in their Tag.
        /// </summary>
        private void Tab(object sender, RoutedEventArgs e) => ShowTab((string)((FrameworkElement)sender).Tag);

        /// <summary>
        /// Reading the categories again replaces the setup's list and shows progress messages.
        /// </summary>
        private void Preset(object sender, RoutedEventArgs e) => FillCategories(false);

        /// <summary>
        /// Asks the host for the model's categories and, when it answers with at least one, stores
        /// them in the setup, saves it and redraws the sessions; quiet leaves the message line
        /// alone.
        /// </summary>
        private void FillCategories(bool quiet)
        {
            if (host != null)
            {
                if (!quiet) Note("Reading the model's categories...");
                host.ListClashCategories(cats =>
                {
                    // An empty or null answer keeps the categories already in the setup.
                    if (cats == null || cats.Count == 0)
                    {
                        if (!quiet) Note("No category with 3D elements found.");
                        return;
                    }
                    setup.Categories = cats;
                    SaveSetup();
                    FillTests();
                    FillSelectedTest();
                    if (!quiet) Note(cats.Count + " categories in the model.");
                });
            }
        }

        /// <summary>
        /// Saving failures are shown in the message line rather than thrown, so an edit stays in
        /// memory even when the file cannot be written.
        /// </summary>
        private void SaveSetup()
        {
            try { store?.SaveSetup(setup); }
            catch (Exception ex) { Note("Sessions not saved: " + ex.Message); }
        }

        /// <summary>Fills the session list, the setup panel and the Results header from the sessions.</summary>
        private void FillTests()
        {
            // The selected session is kept across the refill by reference; failing that the list's
            // current item is used.
            var selection = selected ?? (TestsList.SelectedItem as TestRow)?.Test;
            var rows = setup.Tests.Select(t => new TestRow(this, t)).ToList();
            // Setting ItemsSource and SelectedItem fires TestSelected, which would save names and
            // notes against the wrong session, so loading is raised around it.
            loading = true;
            try
            {
                TestsList.ItemsSource = rows;
                // Falls back to the first session when the kept one is no longer in the setup, for
                // instance after DeleteSession.
                TestsList.SelectedItem = rows.FirstOrDefault(r => ReferenceEquals(r.Test, selection)) ?? rows.FirstOrDefault();
            }
            finally { loading = false; }
            NoTests.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            FillSessionCount();
            // Read back from the list, so selected is null only when there are no sessions.
            selected = (TestsList.SelectedItem as TestRow)?.Test;
            FillSelectedTest();
            ShowTab(resultsTab);
        }

        private void FillSessionCount()
        {
            // Empty rather than "0" when there are no sessions.
            SessionCount.Text = setup.Tests.Count == 0 ? "" : $"{setup.Tests.Count}";
        }

        /// <summary>The clashes a session made.</summary>
        internal List<ClashIssue> IssuesOf(ClashTest test) =>
            test == null || store == null
                ? new List<ClashIssue>()
                : store.Issues.Where(i => i.CellKey == test.Id).ToList();

        /// <summary>One side of a session, said by group or by category.</summary>
        internal string SidesOf(List<long> ids)
        {
            // Lists one side of a session in words: each group of ClashGroups.All whose categories
            // are all picked is named as the group, the others by their picked category names.
            if (ids.Count == 0) return "nothing";
            var categories = setup.Categories;
            var groups = new List<string>();
            foreach (var group in ClashGroups.All)
            {
                // A category with no group counts as "Other"; groups not in ClashGroups.All are
                // never named.
                var part = categories.Where(c => (c.Group ?? "Other") == group).ToList();
                var picked = part.Where(c => ids.Contains(c.Id)).ToList();
                if (picked.Count == 0) continue;
                // a whole group is said as the group, the rest category by category
                groups.Add(picked.Count == part.Count ? group : string.Join(", ", picked.Select(c => c.Name)));
            }
            if (groups.Count > 0) return string.Join(", ", groups);
            // Used only when no picked id matches a known category, for example before the
            // categories are read: three such ids give "3 categories".
            return ids.Count + " categor" + (ids.Count == 1 ? "y" : "ies");
        }

        /// <summary>
        /// Saves the name and note of the session and issue being left before selected changes,
        /// then shows the new session and its clashes.
        /// </summary>
        private void TestSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by FillTests.
            if (loading) return;
            SaveTestName();
            SaveNote();
            MarkerDown();
            selected = (TestsList.SelectedItem as TestRow)?.Test;
            FillSelectedTest();
            ShowTab(resultsTab);
            FillOpen();
        }

        private void FillSelectedTest()
        {
            var test = selected;
            // The Results header shows the session name and its Summary, or nothing when no
            // session is selected.
            ResultsTitle.Text = test == null ? "" : test.Name + "   ·   " + test.Summary;
            // Run stays off with no session, no store, no host or a run going on.
            RunSessionButton.IsEnabled = test != null && store != null && host != null && !running;
            if (test == null) return;
            // Setting the radio buttons and boxes fires Kind and Numbers, which would save the
            // setup; loading makes them skip.
            loading = true;
            try
            {
                TestName.Text = test.Name ?? "";
                TestHard.IsChecked = test.Kind == ClashKind.Hard;
                TestGap.IsChecked = test.Kind == ClashKind.Clearance;
                // Invariant culture with "0.#", so 2.5 shows as "2.5" and 10 as "10" whatever the
                // user's locale; Numbers parses them back the same way.
                TestTolerance.Text = test.ToleranceMm.ToString("0.#", CultureInfo.InvariantCulture);
                TestDistance.Text = test.DistanceMm.ToString("0.#", CultureInfo.InvariantCulture);
                // Only the number that matters for the session's kind can be edited.
                TestTolerance.IsEnabled = test.Kind == ClashKind.Hard;
                TestDistance.IsEnabled = test.Kind == ClashKind.Clearance;
            }
            finally { loading = false; }
            FillSides(SidesA, test.A);
            FillSides(SidesB, test.B);
            UpdateCounts();
        }

        /// <summary>How many elements each side of the selected session holds.</summary>
        private void UpdateCounts()
        {
            var test = selected;
            if (test == null) return;
            // an id with no category is left out
            var counts = setup.Categories.ToDictionary(c => c.Id, c => c.Count);
            // Ids with no category in the setup add nothing; with A holding Walls of 120 elements
            // and Doors of 30, model is 150.
            var model = test.A.Where(counts.ContainsKey).Sum(id => counts[id]);
            var own = test.B.Where(counts.ContainsKey).Sum(id => counts[id]);
            // With either side empty a prompt replaces the counts, since such a session is skipped
            // by RunTests.
            SidesCounts.Text = test.A.Count == 0 || test.B.Count == 0
                ? "Tick at least one category on each side."
                : $"{test.A.Count} categor{(test.A.Count == 1 ? "y" : "ies")} ({model:N0} elements)  against  {test.B.Count} categor{(test.B.Count == 1 ? "y" : "ies")} ({own:N0} elements). "
                  + "Only pairs close to each other are measured, so large sessions still run.";
        }

        /// <summary>Categories grouped by discipline, each group a tick box with its categories tucked under it.</summary>
        private void FillSides(StackPanel panel, List<long> picked)
        {
            // Rebuilds one side's picker from scratch: for each group a header row (an expand
            // button and a group tick box) followed by a panel of its categories, so children
            // alternate header, panel, header, panel; RefreshSidePickers counts on that order.
            panel.Children.Clear();
            var all = setup.Categories;
            // Until categories arrive from the host the side only shows a waiting line.
            if (all.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Reading the model's categories...",
                    Style = (Style)FindResource("Dim"),
                    Margin = new Thickness(2, 4, 0, 4)
                });
                return;
            }
            foreach (var group in ClashGroups.All)
            {
                // Categories inside a group are listed by name.
                var inGroup = all.Where(c => (c.Group ?? "Other") == group).OrderBy(c => c.Name).ToList();
                if (inGroup.Count == 0) continue;
                var ticked = inGroup.Count(c => picked.Contains(c.Id));
                // The group tick box edits the picked list directly; picked is the session's own A
                // or B list, so changes are live on the session.
                var head = new CheckBox
                {
                    IsThreeState = false,
                    // ticked when all of it is, undefined when only a part is: one click then ticks all of it
                    IsChecked = ticked == 0 ? false : ticked == inGroup.Count ? true : (bool?)null,
                    Margin = new Thickness(0, 3, 0, 3),
                    Content = new TextBlock
                    {
                        Inlines =
                        {
                            new Run(group) { FontWeight = FontWeights.SemiBold },
                            new Run($"   {inGroup.Count} categor{(inGroup.Count == 1 ? "y" : "ies")}, {inGroup.Sum(c => c.Count):N0} elements")
                            {
                                Foreground = (Brush)FindResource("DimBrush"),
                                FontSize = 11.5
                            }
                        }
                    },
                    ToolTip = "Tick: every category of " + group + " on this side"
                };
                // A partly ticked group starts open so its mixed state can be seen; fully ticked
                // or empty groups start folded.
                var inner = new StackPanel { Margin = new Thickness(26, 0, 0, 4), Visibility = ticked > 0 && ticked < inGroup.Count ? Visibility.Visible : Visibility.Collapsed };
                var expander = new Button
                {
                    Content = inner.Visibility == Visibility.Visible ? "▾" : "▸",
                    Width = 22,
                    Height = 22,
                    Padding = new Thickness(0),
                    FontSize = 11,
                    ToolTip = "Show / hide its categories"
                };
                expander.Click += (_, __) =>
                {
                    inner.Visibility = inner.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    expander.Content = inner.Visibility == Visibility.Visible ? "▾" : "▸";
                };
                head.Click += (_, __) =>
                {
                    // With any category unticked the click ticks the whole group; with all ticked
                    // it unticks all. Removing before adding keeps each id in the list once.
                    var grouped = inGroup.Any(c => !picked.Contains(c.Id)); // not fully ticked: tick all of the group
                    foreach (var c in inGroup)
                    {
                        picked.Remove(c.Id);
                        if (grouped) picked.Add(c.Id);
                    }
                    // Rebuilt right away, so the group's box and its rows show the new state.
                    SaveSides();
                };
                foreach (var category in inGroup)
                {
                    var row = new CheckBox
                    {
                        IsChecked = picked.Contains(category.Id),
                        Margin = new Thickness(0, 2, 0, 2),
                        Content = new TextBlock
                        {
                            Inlines =
                            {
                                new Run(category.Name),
                                new Run($"   {category.Count:N0}")
                                {
                                    Foreground = (Brush)FindResource("DimBrush"),
                                    FontSize = 11.5
                                }
                            }
                        }
                    };
                    // Copied into a local so each row's handler keeps its own category id.
                    var id = category.Id;
                    row.Click += (_, __) =>
                    {
                        // Removed first and added back only when ticked, so the list never holds
                        // the id twice.
                        picked.Remove(id);
                        if (row.IsChecked == true) picked.Add(id);
                        // The rebuild is deferred through the dispatcher so it runs after this
                        // row's click handling returns, since the rebuild removes this check box.
                        SaveSides(true);
                    };
                    inner.Children.Add(row);
                }
                var header = new DockPanel();
                DockPanel.SetDock(expander, Dock.Left);
                header.Children.Add(expander);
                header.Children.Add(head);
                panel.Children.Add(header);
                panel.Children.Add(inner);
            }
        }

        /// <summary>
        /// Saves the setup, redraws both side pickers, tells the session's list row to refresh its
        /// texts and recounts the elements.
        /// </summary>
        private void SaveSides(bool later = false)
        {
            SaveSetup();
            // Row clicks pass later, group clicks and the all, none and copy buttons do not.
            if (later) Dispatcher.BeginInvoke(new Action(RefreshSidePickers));
            else RefreshSidePickers();
            (TestsList.SelectedItem as TestRow)?.Changed();
            UpdateCounts();
        }

        /// <summary>
        /// Redraws both side pickers without folding the groups the user had opened.
        /// </summary>
        private void RefreshSidePickers()
        {
            foreach (var pair in new[] { (SidesA, selected?.A), (SidesB, selected?.B) })
            {
                var panel = pair.Item1;
                var picked = pair.Item2;
                // With no session selected there is nothing to draw.
                if (picked == null) continue;
                var opened = new HashSet<int>();
                // Category panels sit at the odd indexes; their positions are noted so the same
                // groups reopen after FillSides.
                for (var i = 1; i < panel.Children.Count; i += 2) if (panel.Children[i].Visibility == Visibility.Visible) opened.Add(i);
                FillSides(panel, picked);
                for (var i = 1; i < panel.Children.Count; i += 2)
                {
                    if (!opened.Contains(i)) continue;
                    panel.Children[i].Visibility = Visibility.Visible;
                    // The expand button of a reopened group is set back to the open arrow; it is
                    // the first child of the header just before the panel.
                    if (panel.Children[i - 1] is DockPanel head && head.Children[0] is Button b) b.Content = "▾";
                }
            }
        }

        /// <summary>
        /// The Tag of the button names the side, "A" or "B".
        /// </summary>
        private void CheckAll(object sender, RoutedEventArgs e) => SetAll((string)((FrameworkElement)sender).Tag, setup.Categories.Select(c => c.Id));
        private void CheckNone(object sender, RoutedEventArgs e) => SetAll((string)((FrameworkElement)sender).Tag, Array.Empty<long>());
        /// <summary>
        /// Copies side A onto side B of the selected session.
        /// </summary>
        private void CheckLast(object sender, RoutedEventArgs e) => SetAll("B", selected?.A.ToList() ?? new List<long>());

        private void SetAll(string side, IEnumerable<long> ids)
        {
            var test = selected;
            if (test == null) return;
            var list = side == "A" ? test.A : test.B;
            list.Clear();
            // Distinct keeps each id once, and the list is changed in place because it is the
            // session's own.
            list.AddRange(ids.Distinct());
            SaveSides();
        }

        /// <summary>
        /// Sets the selected session's kind from the radio buttons and turns on the matching number
        /// box.
        /// </summary>
        private void Kind(object sender, RoutedEventArgs e)
        {
            if (loading || selected == null) return;
            selected.Kind = TestGap.IsChecked == true ? ClashKind.Clearance : ClashKind.Hard;
            TestTolerance.IsEnabled = selected.Kind == ClashKind.Hard;
            TestDistance.IsEnabled = selected.Kind == ClashKind.Clearance;
            SaveSetup();
            (TestsList.SelectedItem as TestRow)?.Changed();
        }

        /// <summary>
        /// Runs when a number box loses focus; text that does not parse or is out of range is
        /// dropped and the box shows the stored value again.
        /// </summary>
        private void Numbers(object sender, KeyboardFocusChangedEventArgs e)
        {
            var test = selected;
            if (test == null || loading) return;
            // Tolerance accepts 0 to 500 mm, so "600" keeps the previous tolerance.
            if (double.TryParse(TestTolerance.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tol)
                && tol >= 0 && tol <= 500) test.ToleranceMm = tol;
            // Distance must be above 0 and at most 5000 mm, so "0" keeps the previous distance.
            if (double.TryParse(TestDistance.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dist)
                && dist > 0 && dist <= 5000) test.DistanceMm = dist;
            // Both boxes are rewritten, which also normalises input such as "12.50" to "12.5".
            TestTolerance.Text = test.ToleranceMm.ToString("0.#", CultureInfo.InvariantCulture);
            TestDistance.Text = test.DistanceMm.ToString("0.#", CultureInfo.InvariantCulture);
            SaveSetup();
            (TestsList.SelectedItem as TestRow)?.Changed();
        }

        private void TestNameLost(object sender, KeyboardFocusChangedEventArgs e) => SaveTestName();

        private void TestNameKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) { SaveTestName(); e.Handled = true; }
        }

        /// <summary>Renames the selected session and the clashes it made, which show its name as their category.</summary>
        private void SaveTestName()
        {
            var test = selected;
            // loading skips renames while FillSelectedTest is writing the name box.
            if (test == null || loading) return;
            var name = TestName.Text.Trim();
            // An empty or unchanged name is ignored, so the session keeps a name.
            if (name.Length == 0 || name == test.Name) return;
            test.Name = name;
            SaveSetup();
            (TestsList.SelectedItem as TestRow)?.Changed();
            ResultsTitle.Text = test.Name + "   ·   " + test.Summary;
            // Each stored clash of the session carries its name in CellTitle, so each one is saved
            // again under the new name.
            foreach (var issue in IssuesOf(test))
            {
                issue.CellTitle = test.Name;
                SaveIssue(issue);
            }
        }

        // ---------------- Sessions and running them ----------------

        private void NewSession(object sender, RoutedEventArgs e)
        {
            // Rebuilds the drop-down on each click so the presets and defaults follow the current
            // settings.
            var menu = NewMenu;
            menu.Items.Clear();
            // The default hard tolerance of new sessions comes from the settings on each click.
            var defaults = LorreNiaSettings.Load().ClashToleranceMm;
            foreach (var preset in ClashGroups.Presets)
            {
                var item = new MenuItem { Header = preset.Item1 };
                // The preset is turned into a session against the categories known now.
                item.Click += (_, __) => AddTest(ClashTest.FromPreset(preset, setup.Categories, defaults));
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var custom = new MenuItem { Header = "Empty session (name it, pick what against what)" };
            // An empty session is named by its place in the list, "Session 4" when three exist,
            // and opens on the Tests tab with its name selected for typing.
            custom.Click += (_, __) =>
            {
                AddTest(new ClashTest
                {
                    Name = $"Session {setup.Tests.Count + 1}",
                    ToleranceMm = defaults,
                    DistanceMm = LorreNiaSettings.Load().ClashClearanceMm
                });
                ShowTab("Tests");
                TestName.Focus();
                TestName.SelectAll();
            };
            menu.Items.Add(custom);
            menu.PlacementTarget = NewButton;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Adds the session, saves the setup and makes it the selected one before the list is
        /// redrawn, so FillTests keeps it selected.
        /// </summary>
        public void AddTest(ClashTest t)
        {
            setup.Tests.Add(t);
            SaveSetup();
            selected = t;
            FillTests();
            Note($"Session \"{t.Name}\" added: {SidesOf(t.A)} × {SidesOf(t.B)}. Check its Setup, then Run session.");
            FillOpen();
        }

        /// <summary>
        /// Asks before deleting, naming how many stored clashes go with the session.
        /// </summary>
        private void DeleteSession(object sender, RoutedEventArgs e)
        {
            var test = selected;
            if (test == null) return;
            var count = IssuesOf(test).Count;
            if (MessageBox.Show(this, $"Delete the session \"{test.Name}\" and its {count} clash(es), for everyone on this model?",
                "TormeTia", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            DeleteSession(test);
        }

        /// <summary>
        /// Deletes the session's stored clashes one by one, counting only those the store reports
        /// as deleted, then drops the session from the setup.
        /// </summary>
        public void DeleteSession(ClashTest t)
        {
            // The note and the marker are dealt with before the issue they belong to can
            // disappear.
            SaveNote();
            MarkerDown();
            var removed = 0;
            foreach (var issue in IssuesOf(t))
                if (store.Delete(issue)) removed++;
            setup.Tests.Remove(t);
            selected = null;
            selectedIssue = null;
            SaveSetup();
            FillTests();
            FillOpen();
            Log.Write($"clash: session \"{t.Name}\" deleted with {removed} clash(es)");
            Note($"Session \"{t.Name}\" deleted with {removed} clash(es).");
        }

        /// <summary>
        /// The button handlers pass no callback.
        /// </summary>
        private void RunSession(object sender, RoutedEventArgs e) => RunSession();
        private void RunAll(object sender, RoutedEventArgs e) => RunTests();

        /// <summary>Runs the session being edited; <paramref name="done"/> is told the outcome.</summary>
        public void RunSession(Action<string> done = null) => RunTests(selected != null ? new List<ClashTest> { selected } : new List<ClashTest>(), done);

        /// <summary>Runs every session that has both sides set; <paramref name="done"/> is told the outcome.</summary>
        public void RunTests(Action<string> done = null) => RunTests(setup.Tests.ToList(), done);

        /// <summary>Runs the given sessions; <paramref name="done"/> is told the outcome.</summary>
        private void RunTests(List<ClashTest> asked, Action<string> done)
        {
            // Without a store or host the callback is told "no model" at once.
            if (store == null || host == null) { Note("Open a saved model first."); done?.Invoke("no model"); return; }
            // A second request during a run returns without calling done.
            if (running) return;
            SaveTestName();
            // Sessions with an empty side are left out of the run.
            var tests = asked.Where(t => t.A.Count > 0 && t.B.Count > 0).ToList();
            if (tests.Count == 0)
            {
                // the Tests tab is where a session is made and its sides set
                if (selected != null) ShowTab("Tests");
                // The message depends on whether there is no session at all or only sessions with
                // an empty side.
                Note(setup.Tests.Count == 0 ? "Make a session first: + New session." : "Choose what against what in Setup: at least one category on each side.");
                done?.Invoke("nothing to check");
                return;
            }
            SaveNote();
            MarkerDown();
            // Both Run buttons stay off until Finish.
            running = true;
            RunSessionButton.IsEnabled = RunAllButton.IsEnabled = false;
            // The settings are read once, so the limit and picture options stay fixed for the
            // whole run.
            var settings = LorreNiaSettings.Load();
            var found = new List<(ClashTest Test, ClashFound Found)>();
            var capped = new List<string>();
            var index = 0;
            // Declared before being assigned so the lambda can call itself: each host callback
            // starts the next session, so only one session is with the host at a time.
            Action step = null;
            step = () =>
            {
                // After the last session the results of all of them are merged at once.
                if (index >= tests.Count)
                {
                    Merge(tests, found, capped, settings, done);
                    return;
                }
                // index is raised first, so the message reads "Checking 1 of 3" for the first
                // session.
                var test = tests[index++];
                Note($"Checking {index} of {tests.Count}: {test.Name} ({test.Summary})...");
                host.RunClashTest(test, settings.ClashMaxPerPair, result =>
                {
                    // A stop goes straight to Finish and Merge never runs, so no stored clash is
                    // changed.
                    if (result.Stopped)
                    {
                        // stopped by the user: every clash already found is kept, none is replaced
                        Log.Write($"clash: run stopped by the user at {test.Name} ({index} of {tests.Count})");
                        Finish("Stopped: nothing was changed (the last results are kept).", done);
                        return;
                    }
                    // An error is logged, but whatever the result found is still used.
                    if (result.Error != null) Log.Write("clash: " + test.Name + ": " + result.Error);
                    foreach (var f in result.Found) found.Add((test, f));
                    // Stored on the session, so TestRow and FillOpen can tell a run that found
                    // nothing from a session never run.
                    test.LastCount = result.Found.Count;
                    // Sessions that hit the per-pair limit are named in the summary.
                    if (result.Capped) capped.Add(test.Name);
                    step();
                });
            };
            step();
        }

        // ---------------- Merging ----------------

        private void Merge(List<ClashTest> tests, List<(ClashTest Test, ClashFound Found)> found, List<string> capped,
            LorreNiaSettings settings, Action<string> done)
        {
            var by = boardSettings.EffectiveDisplayName;
            SaveSetup();
            // Redraws the session list so the new LastCount values show.
            FillTests();
            // The store is read again, so clashes written by others since the last load are
            // matched too.
            store.Load();
            // Stored clashes are keyed by session id and pair key; clashes with no key are never
            // matched, and of two with the same key the first is used.
            var issues = store.Issues.Where(i => i.Key != null).GroupBy(i => i.CellKey + "|" + i.Key).ToDictionary(g => g.Key, g => g.First());
            // Ids of the sessions run this time; clashes of other sessions stay as they are.
            var asked = new HashSet<string>(tests.Select(t => t.Id));
            var seen = new HashSet<string>();
            var pending = new List<(ClashTest, ClashFound)>();
            var newOnes = 0;
            var again = 0;
            var resolved = 0;
            // One timestamp for every clash touched by this run.
            var stamp = DateTime.UtcNow;

            foreach (var (test, f) in found)
            {
                // A finding's key joins its session id to the pair key, so the same two elements
                // clashing in two sessions give two clashes.
                var key = test.Id + "|" + ClashIssue.KeyOf(f.A, f.B);
                if (!seen.Add(key)) continue; // listed twice within the same result
                if (!issues.TryGetValue(key, out var existing)) { pending.Add((test, f)); continue; }
                existing.Fill(f, test);
                existing.CheckedUtc = stamp;
                // A Resolved clash found again becomes Active and is logged; a New one becomes
                // Active without a log line; any other status, Approved included, is kept.
                if (existing.Status == "Resolved") { existing.Status = "Active"; existing.StatusBy = "run"; existing.Log("Active again: found again by the run"); again++; }
                else if (existing.Status == "New") { existing.Status = "Active"; newOnes++; }
                SaveIssue(existing);
            }

            foreach (var issue in store.Issues.ToList())
            {
                // Clashes with no key, and those found in this run, are skipped here.
                if (issue.Key == null || seen.Contains(issue.CellKey + "|" + issue.Key)) continue;
                if (!asked.Contains(issue.CellKey)) continue; // made by a session which was not checked this time
                // A stored clash of a checked session that was not found is stamped as checked
                // even when its status stays as it is.
                issue.CheckedUtc = stamp;
                // Only open clashes become Resolved.
                if (issue.IsOpen)
                {
                    issue.Status = "Resolved";
                    issue.StatusBy = "run";
                    issue.Log("Resolved: not found any more by the run");
                    resolved++;
                }
                SaveIssue(issue);
            }
            // hard is counted over every finding, and seen.Count minus it gives the clearance
            // figure.
            var hard = found.Count(x => x.Found.Kind == ClashKind.Hard);
            var summary = tests.Count + " session(s) checked: " + seen.Count + " clash(es) (" + hard + " hard, "
                          + (seen.Count - hard) + " clearance). " + pending.Count + " new, " + (newOnes + again) + " active ("
                          + again + " again), " + resolved + " resolved."
                          + (capped.Count > 0 ? $" Limit of {settings.ClashMaxPerPair} reached in: " + string.Join(", ", capped) + "." : "");
            Log.Write("clash: " + summary);
            // The last run line is kept in the store and shown in the header by FillLast.
            store.LastRun = $"{DateTime.Now:dd MMM HH:mm} by {by}: {summary}";
            ShowTab("Results");
            FillOpen();
            // Pictures and new clashes are added one at a time, starting with the first queued
            // finding.
            CaptureNext(pending, 0, by, stamp, settings, done, summary);
        }

        /// <summary>
        /// Adds the queued new clashes one per call, each with the next number from the store, and
        /// calls itself for the next one until the list is done.
        /// </summary>
        private void CaptureNext(List<(ClashTest Test, ClashFound Found)> pending, int index, string by, DateTime stamp,
            LorreNiaSettings settings, Action<string> done, string summary)
        {
            if (index >= pending.Count)
            {
                // The marker left by the last picture is hidden once all have been taken.
                if (settings.ClashPictures && pending.Count > 0) host.ShowMarker(null, null, false);
                Finish(summary, done);
                return;
            }
            var item = pending[index];
            var test = item.Test;
            var f = item.Found;
            var issue = new ClashIssue
            {
                Number = store.NextNumber(),
                FoundBy = by,
                FoundUtc = stamp,
                CheckedUtc = stamp,
                Camera = ClashViews.CameraFor(f)
            };
            issue.Fill(f, test);
            issue.Log("Found by " + by);
            Note($"Adding {index + 1} of {pending.Count}: {issue.Title}  {issue.A?.Category} × {issue.B?.Category}...");
            // With pictures off, or past the first ClashMaxPictures, the clash is saved without a
            // picture.
            if (!settings.ClashPictures || index + 1 > ClashMaxPictures)
            {
                SaveIssue(issue, null);
                // The next step is posted to the dispatcher instead of called, so a long list does
                // not deepen the call stack and the message line can redraw between clashes.
                Dispatcher.BeginInvoke(new Action(() => CaptureNext(pending, index + 1, by, stamp, settings, done, summary)));
                return;
            }
            // With a picture the next step waits for the host to return the shot.
            ShowIssue(issue, shot =>
            {
                SaveIssue(issue, shot);
                CaptureNext(pending, index + 1, by, stamp, settings, done, summary);
            });
        }

        /// <summary>Shows the clash with its marker, then takes a picture of the view.</summary>
        private void ShowIssue(ClashIssue issue, Action<byte[]> done)
        {
            host.ShowMarker(issue.Marker, null, true);
            // Issues not yet stored have no Id, and their viewpoint id ends in "new".
            host.Restore(new Viewpoint { Id = "clash-" + (issue.Id ?? "new"), Name = issue.Title, Camera = issue.Camera }, error =>
            {
                // A failed view is logged but the picture is still taken, of whatever view is
                // shown.
                if (error != null)
                {
                    Log.Write("clash: view not shown: " + error);
                }
                // The delay is read fresh from the settings and never negative; the timer stops
                // after its first tick, so the picture is taken once.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(0, LorreNiaSettings.Load().GapPictureDelayMs)) };
                timer.Tick += (_, __) =>
                {
                    timer.Stop();
                    host.Capture(result =>
                    {
                        if (result != null && result.Error != null) Log.Write("clash: picture not taken: " + result.Error);
                        // A result with an error gives null; a result without one passes its Shot.
                        done(result == null || result.Error == null ? result?.Shot : null);
                    });
                };
                timer.Start();
            });
        }

        /// <summary>
        /// Adds a new clash to the store with its picture, or with null when there is none, logs it
        /// and redraws the Results list; a failure is logged, not thrown.
        /// </summary>
        private void SaveIssue(ClashIssue issue, byte[] shot)
        {
            try { store.Add(issue, shot); Log.Write($"clash: #{issue.Number:000} {issue.Id}: {issue.Title} {issue.A?.Label} x {issue.B?.Label} (picture {(shot != null ? shot.Length : 0)} bytes)"); }
            catch (Exception ex) { Log.Write("clash: not kept: " + ex.Message); }
            FillOpen();
        }

        /// <summary>
        /// Saves changes to a clash already in the store; failures show in the message line.
        /// </summary>
        private void SaveIssue(ClashIssue issue)
        {
            try { store.Save(issue); }
            catch (Exception ex) { Note("Not saved: " + ex.Message); }
        }

        /// <summary>
        /// Ends a run, whether stopped or merged: clears running, turns the Run buttons back on as
        /// the current state allows, redraws and tells the caller.
        /// </summary>
        private void Finish(string message, Action<string> done)
        {
            running = false;
            RunSessionButton.IsEnabled = selected != null && store != null && host != null;
            RunAllButton.IsEnabled = store != null && host != null;
            FillTests();
            FillLast();
            Note(message);
            FillOpen();
            done?.Invoke(message);
        }

        private void Header(string message) => HeaderInfo.Text = message;

        /// <summary>
        /// The header shows the last run line, a prompt when the store has none, and nothing
        /// without a store.
        /// </summary>
        private void FillLast()
        {
            var last = store?.LastRun;
            HeaderInfo.Text = store == null ? "" : last == null ? "Not run yet: + New session, choose what against what, then Run session." : "Last run " + last;
            HeaderInfo.ToolTip = last;
        }

        /// <summary>
        /// Gives the background and text colour of a status: red tones for New, amber for Active,
        /// green for Resolved, and blue for any other status.
        /// </summary>
        private static ValueTuple<Brush, Brush> StatusColours(string status)
        {
            switch (status)
            {
                case "New": return (Brush(253, 236, 236), Brush(192, 43, 49));
                case "Active": return (Brush(253, 241, 220), Brush(154, 91, 0));
                case "Resolved": return (Brush(227, 246, 232), Brush(30, 123, 58));
                default: return (Brush(230, 238, 248), Brush(45, 90, 140));
            }
        }

        /// <summary>
        /// Rebuilds the Results list for the selected session from the status filter and the
        /// category filter, keeps the selected row when it is still listed, and shows its detail.
        /// </summary>
        private void FillOpen()
        {
            // The row's id is read before the list is replaced; failing that the issue in the
            // detail pane is kept.
            var selection = (RowsList.SelectedItem as ClashRow)?.Id ?? selectedIssue?.Id;
            var filter = FilterBox.SelectedItem as string ?? "Open";
            var all = IssuesOf(selected);
            // The category filter offers the categories that occur on either side of the session's
            // clashes, sorted, after "All categories".
            var types = new List<string>(new[] { AllCategories }.Concat(all.SelectMany(i => new[] { i.A?.Category, i.B?.Category }).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n)));
            var category = CategoryBox.SelectedItem as string ?? AllCategories;
            // The box is refilled only when its choices change, so the user's pick survives; a
            // pick no longer offered falls back to "All categories".
            if (!(CategoryBox.ItemsSource is List<string> previous) || !previous.SequenceEqual(types))
            {
                loading = true;
                try
                {
                    CategoryBox.ItemsSource = types;
                    CategoryBox.SelectedItem = types.Contains(category) ? category : AllCategories;
                }
                finally { loading = false; }
                category = CategoryBox.SelectedItem as string ?? AllCategories;
            }
            // "All" keeps everything, "Open" keeps open clashes, any other filter needs an exact
            // status match.
            var items = all.Where(issue => filter == "All" || (filter == "Open" ? issue.IsOpen : issue.Status == filter))
                .Where(issue => category == AllCategories || issue.A?.Category == category || issue.B?.Category == category)
                .OrderBy(issue => issue.Pair)
                .ThenBy(issue => issue.Kind).ThenByDescending(issue => issue.Kind == ClashKind.Hard ? issue.DistanceMm : -issue.DistanceMm).ThenBy(issue => issue.Number)
                .Select(issue => new ClashRow { Issue = issue }).ToList();
            var view = new ListCollectionView(items);
            // Rows are grouped on their Group property, which is the clash's pair.
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            loading = true;
            try
            {
                RowsList.ItemsSource = view;
                // A row that no longer passes the filters leaves nothing selected.
                RowsList.SelectedItem = items.FirstOrDefault(r => r.Id == selection);
            }
            finally { loading = false; }
            // The open count covers the whole session, not only the rows passing the filters.
            var total = all.Count(i => i.IsOpen);
            OpenCount.Text = all.Count == 0 ? "Clash" : total == 0 ? "No open clash" : total == 1 ? "1 open clash" : $"{total} open clashes";
            // The tooltip counts every status of ClashIssue.Statuses.
            OpenCount.ToolTip = string.Join(", ", ClashIssue.Statuses.Select(n => $"{all.Count(i => i.Status == n)} {n.ToLowerInvariant()}"));
            // The empty text tells, in order, whether a model, a saved model, a session, a first
            // run or matching rows is missing.
            Empty.Text = store == null ? (context == null ? "Open a Revit model." : "Save the model first: the clashes are kept in a folder next to it.")
                         : selected == null ? "Choose a session, or make one with  + New session."
                         : all.Count == 0 ? (selected.LastCount < 0 ? "Not checked yet.\nChoose what against what in Setup, then press  Run session."
                                                                    : "No clash in this session.")
                         : items.Count == 0 ? (filter == "Open" ? "No open clash." : "Nothing " + (filter == "All" ? "" : filter.ToLowerInvariant() + " ") + "to show.") : "";
            Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Without a store or a selected row the detail pane is cleared.
            ShowIssue(store?.Get((RowsList.SelectedItem as ClashRow)?.Id));
        }

        private void FilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // The filter boxes also fire while the window is being built and while FillOpen sets
            // them, so both cases are skipped.
            if (IsLoaded && !loading) FillOpen();
        }

        private void RowSelected(object sender, SelectionChangedEventArgs e)
        {
            if (loading) return;
            var issue = (RowsList.SelectedItem as ClashRow)?.Issue;
            // Reselecting the clash already shown keeps the note being typed and the marker.
            if (issue?.Id == selectedIssue?.Id) return;
            SaveNote();
            MarkerDown();
            ShowIssue(issue);
        }

        /// <summary>Same as picking the row: selects the clash in the list and shows it.</summary>
        public void Select(string id)
        {
            // Finds the clash's session through its CellKey and switches to it when needed.
            var issue = store?.Get(id);
            var test = setup.Tests.FirstOrDefault(t => t.Id == issue?.CellKey);
            if (test != null && test != selected) { selected = test; FillTests(); }
            ShowTab("Results");
            FillOpen();
            // A clash hidden by the current filter is shown by switching the filter to "All" and
            // filling again.
            if (!Rows.Any(r => r.Id == id)) { FilterBox.SelectedItem = "All"; FillOpen(); }
            RowsList.SelectedItem = Rows.FirstOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// Fills the detail pane for a clash, or hides it when c is null.
        /// </summary>
        private void ShowIssue(ClashIssue c)
        {
            if (c == null)
            {
                selectedIssue = null;
                Detail.Visibility = Visibility.Collapsed;
                EmptyDetail.Visibility = Visibility.Visible;
                return;
            }
            // same tells whether the clash shown was already this one, so typing in its note is
            // not overwritten.
            var same = selectedIssue?.Id == c.Id;
            selectedIssue = c;
            Detail.Visibility = Visibility.Visible;
            EmptyDetail.Visibility = Visibility.Collapsed;
            var colours = StatusColours(c.Status);
            DTitle.Text = c.Title;
            KindDot.Fill = c.Kind == ClashKind.Hard ? IssueBrush : ClearanceBrush;
            // Level and location are added only when present.
            DMeta.Text = $"#{c.Number:000}  ·  {c.CellTitle}" + string.Concat(new[] { c.Level, c.Location }.Where(s => !string.IsNullOrEmpty(s)).Select(s => "  ·  " + s));
            StatusPill.Background = colours.Item1;
            StatusText.Foreground = colours.Item2;
            StatusText.Text = c.Status;
            DTypeA.Text = "A   " + Side(c.A);
            DTypeB.Text = "B   " + Side(c.B);
            // Open clashes offer Approved and Resolved, closed ones offer reopening.
            StatusApproved.Visibility = StatusResolved.Visibility = c.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            StatusReopen.Visibility = c.IsOpen ? Visibility.Collapsed : Visibility.Visible;
            // The note is reloaded when another clash is shown or the box has no focus, under
            // loading so its handlers do not save it back.
            if (!same || !NoteBox.IsKeyboardFocusWithin)
            {
                loading = true;
                try { NoteBox.Text = c.Note ?? ""; } finally { loading = false; }
            }
            var image = Image(store.ReadShot(c));
            ShotImage.Source = image;
            NotYet.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
            // Going to a view and retaking the picture need the host and a stored camera.
            GoToButton.IsEnabled = GoToViewButton.IsEnabled = RetakeItem.IsEnabled = host != null && c.Camera != null;
            SelectBothButton.IsEnabled = host != null;
            Back.IsEnabled = host?.CanGoBack ?? false;
        }

        /// <summary>
        /// Writes an element as category and id, then family when it is set and differs from the
        /// type, then the type.
        /// </summary>
        private static string Side(ClashElement e)
        {
            if (e == null) return "";
            return e.Category + " " + e.Id
                   + (string.IsNullOrEmpty(e.Family) || e.Family == e.Type ? "" : "  ·  " + e.Family)
                   + (string.IsNullOrEmpty(e.Type) ? "" : "  ·  " + e.Type);
        }

        /// <summary>
        /// The button's Tag holds the target status; choosing the status the clash already has does
        /// nothing.
        /// </summary>
        private void SetStatus(object sender, RoutedEventArgs e)
        {
            var issue = selectedIssue;
            var to = (string)((FrameworkElement)sender).Tag;
            if (issue == null || issue.Status == to) return;
            issue.Status = to;
            // The change is logged with the user's display name.
            issue.StatusBy = boardSettings.EffectiveDisplayName;
            issue.Log(to + " by " + issue.StatusBy);
            SaveIssue(issue);
            Note($"#{issue.Number:000} is now {to}.");
            FillOpen();
        }

        private void NoteLost(object sender, KeyboardFocusChangedEventArgs e) => SaveNote();

        /// <summary>
        /// Saves the note box into the clash shown, trailing spaces dropped; nothing is written
        /// when the text equals the stored note, a null note counting as empty.
        /// </summary>
        private void SaveNote()
        {
            var issue = selectedIssue;
            // Skipped while code fills the box, and without a store.
            if (issue == null || loading || store == null) return;
            var text = NoteBox.Text.TrimEnd();
            if (text == (issue.Note ?? "")) return;
            issue.Note = text;
            SaveIssue(issue);
            Note("Note saved.");
        }

        private void GoToSelected(object sender, RoutedEventArgs e) { if (selectedIssue != null) GoTo(selectedIssue, false); }

        /// <summary>Carries Revit to the clash's view and shows its marker.</summary>
        public void GoTo(ClashIssue c, bool tight = false)
        {
            // a second click while the first is still on its way is ignored
            if (host == null || c.Camera == null || markerId == c.Id) return;
            markerId = c.Id;
            Note($"Going to #{c.Number:000}...");
            // tight picks the close camera, otherwise the nearer overview one.
            var camera = tight ? ClashViews.Tight(c) : ClashViews.Near(c);
            host.Restore(new Viewpoint { Id = "clash-" + c.Id, Name = c.Title, Camera = camera }, error =>
            {
                // Cleared on either outcome, so the same clash can be shown again.
                markerId = null;
                Back.IsEnabled = host.CanGoBack;
                if (error != null)
                {
                    Note(error);
                    Log.Write($"clash: #{c.Number:000} not shown: {error}");
                    MessageBox.Show(this, error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Log.Write($"clash: #{c.Number:000} shown");
                // The marker goes up only on success, and markerDown lets MarkerDown hide it
                // later.
                if (c.Marker != null)
                {
                    host.ShowMarker(c.Marker, null, true);
                    markerDown = true;
                }
                Note($"Showing #{c.Number:000} {c.Title}: both elements selected.  ← Back puts the previous camera back.");
            });
        }

        private void GoBack(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the host has no previous camera.
            if (host == null || !host.CanGoBack) return;
            // The marker is hidden before the camera goes back.
            MarkerDown();
            host.Back(label =>
            {
                Back.IsEnabled = host.CanGoBack;
                Note(label ?? "Previous camera put back.");
            });
        }

        private void GoMenu(object sender, RoutedEventArgs e)
        {
            // The drop-down is placed under the button before opening it.
            GoButton.ContextMenu.PlacementTarget = GoButton;
            GoButton.ContextMenu.IsOpen = true;
        }

        private void SelectBoth_Click(object sender, RoutedEventArgs e) { if (selectedIssue != null) SelectBoth(selectedIssue); }

        /// <summary>Selects the two elements which clash, in the open 3D view, for checking them by eye.</summary>
        public void SelectBoth(ClashIssue c)
        {
            // Sends the UniqueIds of both elements to the host, leaving out any that are empty.
            if (c == null || host == null) return;
            var ids = new[] { c.A?.UniqueId, c.B?.UniqueId }.Where(id => !string.IsNullOrEmpty(id)).ToList();
            host.SelectElements(ids, label => Note(label ?? $"#{c.Number:000}: both elements selected in Revit."));
        }

        private void GoToView_Click(object sender, RoutedEventArgs e) { if (selectedIssue != null) GoTo(selectedIssue, true); }

        /// <summary>The issue of the row a button belongs to, selected first.</summary>
        private ClashIssue FromRow(object sender)
        {
            // Row buttons find their clash through their DataContext; anything else gives null.
            if (!((sender as FrameworkElement)?.DataContext is ClashRow row)) return null;
            // The row is selected first, so the detail pane shows the clash the button acted on.
            if (!ReferenceEquals(RowsList.SelectedItem, row)) RowsList.SelectedItem = row;
            return row.Issue;
        }

        private void SelectBoth_Row(object sender, RoutedEventArgs e) => SelectBoth(FromRow(sender));
        private void GoToView_Row(object sender, RoutedEventArgs e) { var c = FromRow(sender); if (c != null) GoTo(c, true); }

        /// <summary>
        /// Takes a new picture of the clash shown, storing it and logging "New picture".
        /// </summary>
        private void Retake(object sender, RoutedEventArgs e)
        {
            var c = selectedIssue;
            // Not allowed while a run is going on, since the run also moves the camera and takes
            // pictures.
            if (c == null || host == null || running) return;
            Note($"Taking the picture of #{c.Number:000} again...");
            ShowIssue(c, shot =>
            {
                // ShowIssue put the marker up, so it is flagged for MarkerDown even when no
                // picture comes back.
                markerDown = true;
                if (shot == null) { Note("The picture could not be taken (a 3D view must be open)."); return; }
                try { store.SaveShot(c, shot); c.Log("New picture"); SaveIssue(c); }
                catch (Exception ex) { Note("Not saved: " + ex.Message); return; }
                // Redrawn so the new picture shows.
                ShowIssue(c);
                Note($"New picture of #{c.Number:000}.");
            });
        }

        private void ShotClicked(object sender, MouseButtonEventArgs e) => Zoom(sender, e);

        /// <summary>
        /// Opens the image viewer over the clashes in the Results list, starting at the one shown;
        /// a shown clash outside the list is put first.
        /// </summary>
        private void Zoom(object sender, RoutedEventArgs e)
        {
            if (selectedIssue == null || store == null) return;
            var issues = Rows.Select(r => r.Issue).ToList();
            if (!issues.Contains(selectedIssue)) issues.Insert(0, selectedIssue);
            ImageViewer.Show(this, issues.Select(c => new ViewerImage
            {
                Title = $"#{c.Number:000}  {c.Title}  ·  {c.A?.Category} {c.A?.Id} × {c.B?.Category} {c.B?.Id}",
                Load = () => Image(store.ReadShot(c))
            }).ToList(), issues.IndexOf(selectedIssue));
        }

        /// <summary>
        /// Hides the marker only when this window put it up.
        /// </summary>
        private void MarkerDown()
        {
            if (!markerDown || host == null) return;
            markerDown = false;
            host.ShowMarker(null, null, false);
        }

        /// <summary>
        /// Exports the rows the filters leave, in their list order; an empty list only shows a
        /// message.
        /// </summary>
        private void Export(object sender, RoutedEventArgs e)
        {
            var rows = Rows;
            if (rows.Count == 0) { Note("Nothing to export."); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = $"Clashes - {BoardLibrary.SafeName(context?.Name ?? "model")} - {DateTime.Now:yyyy-MM-dd}.xlsx"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                Export(dialog.FileName, rows.Select(r => r.Issue).ToList());
                Note("Saved " + dialog.FileName);
            }
            catch (Exception ex) { Note("Not saved: " + ex.Message); }
        }

        /// <summary>Clashes as an Excel workbook, pictures inlined.</summary>
        public void Export(string path, IList<ClashIssue> issues)
        {
            // One sheet with a header row, column widths and one row per clash; the picture column
            // holds the stored picture when it can be read.
            var sheet = new XlsxSheet { Name = "Clashes" };
            sheet.Headers.AddRange(new[] { "#", "Picture", "Status", "Session", "Kind", "Distance (mm)", "Element A", "Element B", "Level", "Location",
                "Note", "Found", "Checked" });
            // One width per header, 13 of each.
            sheet.Widths.AddRange(new double[] { 50, 250, 80, 200, 80, 90, 260, 260, 110, 130, 240, 150, 120 });
            foreach (var issue in issues)
            {
                var cell = new XlsxCell();
                var image = store.ReadShot(issue);
                var bitmap = Image(image);
                if (bitmap != null)
                    cell.Pictures.Add(new XlsxPicture { Bytes = image, Width = 240, Height = (int)Math.Round(bitmap.PixelHeight * 240.0 / bitmap.PixelWidth) });
                // Status fills in hex, close to the status colours of the window.
                var colour = issue.Status == "New" ? "FDE2E2" : issue.Status == "Active" ? "FDF0D5" : issue.Status == "Resolved" ? "E3F6E8" : "E6EEF8";
                sheet.Rows.Add(new List<XlsxCell>
                {
                    new XlsxCell { Text = issue.Number.ToString("000") },
                    cell,
                    new XlsxCell { Text = issue.Status, Fill = colour },
                    new XlsxCell { Text = issue.CellTitle },
                    new XlsxCell { Text = issue.Kind.ToString() },
                    new XlsxCell { Text = issue.DistanceMm.ToString("0.#", CultureInfo.InvariantCulture) },
                    new XlsxCell { Text = Side(issue.A) },
                    new XlsxCell { Text = Side(issue.B) },
                    new XlsxCell { Text = issue.Level },
                    new XlsxCell { Text = issue.Location },
                    new XlsxCell { Text = issue.Note },
                    new XlsxCell { Text = issue.FoundUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " " + issue.FoundBy },
                    new XlsxCell { Text = issue.CheckedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") }
                });
                // Rows with a picture are 8 taller than it, 168 for a 160 high picture; the others
                // are 22.
                sheet.Heights.Add(cell.Pictures.Count > 0 ? cell.Pictures[0].Height + 8 : 22);
            }
            XlsxWriter.Write(path, sheet);
        }

        /// <summary>
        /// Applies the shared light or dark look to this window and sets the toggle to offer the
        /// other one.
        /// </summary>
        private void ApplyToolTheme()
        {
            var dark = Theme.ToolIsDark();
            Theme.ApplyTool(this, dark);
            ThemeButton.Content = dark ? "☀" : "☾";
            ThemeButton.ToolTip = dark ? "Light look" : "Dark look";
        }

        /// <summary>
        /// Raises ToolThemeChanged, which calls ApplyToolTheme on each subscribed window.
        /// </summary>
        private void ToggleTheme(object sender, RoutedEventArgs e) => Theme.SetToolTheme(!Theme.ToolIsDark());

        /// <summary>Pictures, how many clashes a session may find at once, and what new sessions start with.</summary>
        private void FillOptions()
        {
            // Builds the options drop-down; each control writes its value straight to the settings
            // through Edit.
            var panel = OptionRows.Dropdown(OptionsButton, 360);
            var settings = LorreNiaSettings.Load();
            var header = (Style)FindResource("SectionHeader");
            OptionRows.Header(panel, "RUN", header).Margin = new Thickness(0, 0, 0, 4);
            OptionRows.Check(panel, "A picture of each new clash (slower)", settings.ClashPictures, v => Edit(s => s.ClashPictures = v), null);
            // The per-pair limit is passed to the host on each run and named in the summary when
            // reached.
            OptionRows.Number(panel, "Stop a session after", settings.ClashMaxPerPair, "clashes", 1, 100000,
                v => Edit(s => s.ClashMaxPerPair = (int)v), "A wrongly ticked session could give thousands", 170);
            OptionRows.Number(panel, "Wait before each picture", settings.GapPictureDelayMs, "ms", 0, 10000,
                v => Edit(s => s.GapPictureDelayMs = (int)v), null, 170);
            OptionRows.Header(panel, "NEW SESSIONS START WITH", header);
            // These only set the starting values of new sessions; existing sessions keep their own
            // numbers.
            OptionRows.Number(panel, "Hard: tolerance", settings.ClashToleranceMm, "mm", 0, 500,
                v => Edit(s => s.ClashToleranceMm = v), "Running into each other by this much or less is not a clash", 170);
            OptionRows.Number(panel, "Clearance: distance", settings.ClashClearanceMm, "mm", 1, 5000,
                v => Edit(s => s.ClashClearanceMm = v), null, 170);
        }

        /// <summary>
        /// Reloads the settings, changes a copy and saves it, so each option edit starts from what
        /// is on disk.
        /// </summary>
        private static void Edit(Action<LorreNiaSettings> change)
        {
            var copy = LorreNiaSettings.Load().Copy();
            change(copy);
            copy.Save();
        }

        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            // The board settings are reloaded only when the dialog reports a change.
            if (SettingsWindow.Open(this, "General")) boardSettings = BoardSettings.Load();
        }

        /// <summary>Loads an image in memory so it is not locked on disk.</summary>
        private static BitmapSource Image(byte[] bytes)
        {
            // A clash without a picture gives null, and so do bytes that cannot be decoded.
            if (bytes == null) return null;
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image no longer needs it
                // afterwards.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = new MemoryStream(bytes);
                b.EndInit();
                // Frozen so it can be shared and cannot be changed.
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        /// <summary>
        /// Frozen so the brush can sit in static fields and be shared by every row.
        /// </summary>
        private static Brush Brush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void Note(string text) => MessageText.Text = text;

        private void RestoreWindow()
        {
            fit = new WindowFit(this);
            // Sizes of 500 wide or 300 high and below count as unset and give 1100 by 720.
            fit.Restore(windowPrefs.Left, windowPrefs.Top, windowPrefs.Width > 500 ? windowPrefs.Width : 1100,
                windowPrefs.Height > 300 ? windowPrefs.Height : 720, windowPrefs.Maximized);
            Topmost = windowPrefs.Topmost;
            PinButton.IsChecked = Topmost;
        }

        /// <summary>
        /// Runs when the window closes: saves the note, hides the marker and, for the persisting
        /// window, keeps its normal bounds, maximized state and pin.
        /// </summary>
        private void Finish(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveNote();
            // Cleared here since a run cannot finish once the window is closing.
            running = false;
            MarkerDown();
            if (!persistWindow) return;
            // The bounds used when not maximized are saved, so a maximized window comes back at a
            // sensible size when restored.
            var rect = fit.NormalBounds;
            windowPrefs.Left = rect.Left;
            windowPrefs.Top = rect.Top;
            windowPrefs.Width = rect.Width;
            windowPrefs.Height = rect.Height;
            windowPrefs.Maximized = fit.IsFilled;
            windowPrefs.Topmost = Topmost;
            BoundarySettings.Save("clash-window", windowPrefs);
        }

        private void Pin(object sender, RoutedEventArgs e) => Topmost = PinButton.IsChecked == true;
        private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaxRestore(object sender, RoutedEventArgs e) => fit.Toggle();
        private void Close(object sender, RoutedEventArgs e) => Close();

        /// <summary>A session in the session list.</summary>
        public sealed class TestRow : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly ClashWindow window;

            public TestRow(ClashWindow w, ClashTest t)
            {
                window = w;
                Test = t;
            }

            public ClashTest Test { get; }

            public string Name => Test.Name;

            public string Summary => Test.Summary;

            public string Sides => window.SidesOf(Test.A) + "  ×  " + window.SidesOf(Test.B);

            /// <summary>Open clashes against all of them, once the session has been run or has clashes.</summary>
            public string ResultText
            {
                get
                {
                    var issues = window.IssuesOf(Test);
                    // Shown once the session has been run or has clashes, as open over all, so 3
                    // open of 7 gives "3 / 7".
                    if (Test.LastCount >= 0 || issues.Count != 0) return $"{issues.Count(i => i.IsOpen)} / {issues.Count}";
                    return "";
                }
            }

            /// <summary>
            /// Red while any clash of the session is open, green otherwise.
            /// </summary>
            public Brush ResultBrush => window.IssuesOf(Test).Any(i => i.IsOpen) ? IssueBrush : Brush(30, 123, 58);

            public bool Enabled
            {
                get => Test.Enabled;
                // Ticking the box saves the setup straight away.
                set
                {
                    Test.Enabled = value;
                    window.SaveSetup();
                    window.FillSessionCount();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// A null property name tells the bindings that every property changed, so all texts of
            /// the row are read again.
            /// </summary>
            public void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
        }

        /// <summary>A clash in the Results list.</summary>
        public sealed class ClashRow
        {
            public ClashIssue Issue { get; set; }

            public string Id => Issue.Id;

            public string Title => Issue.Title;

            public string NumberText => "#" + Issue.Number.ToString("000");

            public string Sub => $"{Issue.A?.Category} {Issue.A?.Id} × {Issue.B?.Category} {Issue.B?.Id}"
                                 + (string.IsNullOrEmpty(Issue.Level) ? "" : "  ·  " + Issue.Level);

            /// <summary>
            /// The Results list groups rows by this, the pair of the clash.
            /// </summary>
            public string Group => Issue.Pair;

            public string Status => Issue.Status;

            public Brush KindBrush => Issue.Kind != ClashKind.Hard ? ClearanceBrush : IssueBrush;

            public Brush StatusBrush => StatusColours(Issue.Status).Item1;

            public Brush StatusTextBrush => StatusColours(Issue.Status).Item2;
        }
    }
}
