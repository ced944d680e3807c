/*
 * Shows and manages the ceiling gaps and overlaps that a check run through an IViewpointHost
 * finds, kept per model in a GapStore under the model's boards folder. The static instance, model
 * context and host are shared, so ShowSingle, SetModelContext and ModelClosing can reach the kept
 * window, and Refresh swaps the store whenever the folder changes. RunCheck hands the options to
 * the host. AddResults then merges the findings into the kept issues by Key and adds new ones one
 * at a time, optionally taking a picture of each through Picture's chain of marker, camera, delay
 * and capture. FillList rebuilds the filtered, grouped list and Show fills the detail pane, which
 * the status, note, go-to, picture and export actions work on. Closing saves the pending note and
 * the window's place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    public partial class GapWindow : Window
    {
        //-------------------------------------------------------------
        // Severity colours of a ceiling gap: high, medium, low.
        private static readonly Brush Danger = Brush(229, 72, 77);
        private static readonly Brush Warning = Brush(245, 165, 36);
        private static readonly Brush Quiet = Brush(143, 179, 217);
        /// <summary>
        /// The kept window. Only a constructor called with persist true sets it, and the Closed
        /// handler clears it again.
        /// </summary>
        private static GapWindow instance;
        /// <summary>
        /// The model every window works on. It is static so that a model switch reported to the
        /// class reaches the open window.
        /// </summary>
        private static ModelContext current;
        private static IViewpointHost host;
        /// <summary>
        /// The first three are the statuses an issue can hold. "All" is only a filter value, and
        /// FillList takes it to mean no status filter.
        /// </summary>
        private static readonly string[] Statuses = { "Open", "Fixed", "Ignored", "All" };
        /// <summary>
        /// False for windows built with persist false. Those start from default prefs, and Memorize
        /// does not save their place.
        /// </summary>
        private readonly bool shown;              // the kept window: it remembers its size and place
        private readonly GapPrefs prefs;
        private BoardSettings board;
        private GapStore store;
        /// <summary>
        /// The issue whose detail is showing. SaveNote writes the note box into it, so it must
        /// change only after SaveNote has run.
        /// </summary>
        private GapIssue selected;
        /// <summary>
        /// True from the start of RunCheck until Finished. It blocks a second check and TakeAgain
        /// while the host is busy.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set while the list or the note box is filled from code, so that Selected and SaveNote
        /// ignore those changes.
        /// </summary>
        private bool loading;
        /// <summary>
        /// True only while this window has put a marker up in the host. LetGo hides the marker only
        /// in that case.
        /// </summary>
        private bool preview;
        private WindowFit windowFit;
        /// <summary>
        /// Id of the gap whose camera restore is pending. GoTo ignores repeated clicks for the same
        /// gap until the callback clears it.
        /// </summary>
        private string jumping;

        //-------------------------------------------------------------
        private static TimeSpan PictureDelay
        {
            // The delay is read again on each use, so a changed setting applies to the next
            // picture. Negative values clamp to zero, so -200 means no wait.
            get { return TimeSpan.FromMilliseconds(Math.Max(0, LorreNiaSettings.Load().GapPictureDelayMs)); }
        }

        //-------------------------------------------------------------
        /// <summary>Opens the one kept window, or brings it to the front if it is
        /// already open.</summary>
        public static GapWindow ShowSingle(IntPtr owner, ModelContext context, IViewpointHost host)
        {
            // The host is replaced before the instance check, so a window that already exists also
            // uses the newest host.
            GapWindow.host = host;
            // This may refresh the existing window onto the new model before it is brought
            // forward.
            SetModelContext(context);
            if (instance != null)
            {
                // Activate alone would leave a minimised window minimised.
                if (instance.WindowState == WindowState.Minimized) instance.WindowState = WindowState.Normal;
                instance.Activate();
                return instance;
            }
            // With persist true the constructor makes this window the kept instance and loads the
            // saved prefs.
            GapWindow w = new GapWindow(true, null, null);
            // The native owner handle keeps the window with its owner. IntPtr.Zero leaves it
            // unowned.
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w).Owner = owner;
            w.Show();
            return w;
        }

        //-------------------------------------------------------------
        /// <summary>Switching the model while the window is open refreshes the list.</summary>
        public static void SetModelContext(ModelContext context)
        {
            // When the context is the same as the current one, nothing happens, so repeated calls
            // do not reload the store.
            if (ModelContext.Same(current, context)) return;
            current = context;
            // Only the kept window is refreshed here. Any other window picks up the new context on
            // its next Refresh.
            if (instance != null) instance.Refresh();
        }

        //-------------------------------------------------------------
        /// <summary>The checked model is closing.</summary>
        public static void ModelClosing(string key)
        {
            // The context is cleared only when the closing model is the one shown, and a null key
            // is ignored. With current set to null, BoardsFolder returns null and Refresh drops
            // the store.
            if (key != null && current?.Key == key) SetModelContext(null);
        }

        //-------------------------------------------------------------
        public GapWindow(bool persist, IViewpointHost host = null, ModelContext context = null)
        {
            InitializeComponent();
            OwnerFocus.Attach(this);
            shown = persist;
            // A null argument leaves the shared host or context as it was. A given value replaces
            // it for every window.
            if (host != null) GapWindow.host = host;
            if (context != null) current = context;
            // Windows that are not kept start from default prefs, so RestorePlace uses the
            // fallback size for them.
            prefs = persist ? GapPrefs.Load() : new GapPrefs();
            board = BoardSettings.Load();
            if (persist) instance = this;
            ApplyLook();
            Theme.ToolThemeChanged += ApplyLook;

            // Setting index 0 ("Open") raises FilterChanged. FillList waits for IsLoaded, so the
            // first fill comes from Refresh on Loaded.
            Filter.ItemsSource = Statuses;
            Filter.SelectedIndex = 0;
            ApplyShow();
            BuildOptions();
            // Both handlers on static events are removed again in Closed, so a closed window is
            // not updated by theme or settings changes.
            LorreNiaSettings.Changed += ApplyShow;
            RestorePlace();

            Closing += Memorize;

            // Unhooks the static events and releases the kept slot only if this window holds it.
            Closed += delegate { Theme.ToolThemeChanged -= ApplyLook; LorreNiaSettings.Changed -= ApplyShow; if (instance == this) instance = null; };
            // The hint acts as a placeholder. It shows only while the note box is empty.
            NoteBox.TextChanged += delegate { Hint.Visibility = NoteBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            // The first Refresh waits for Loaded, when the list and the other controls are ready.
            Loaded += delegate { Refresh(); };
        }

        //-------------------------------------------------------------
        /// <summary>The store the window is working on (from the model it was opened with).</summary>
        public GapStore Store { get { return store; } }

        //-------------------------------------------------------------
        /// <summary>The rows the issue list shows now (filter and search applied).</summary>
        public IReadOnlyList<GapRow> Rows
        {
            // Reads the items back from the ListCollectionView, so the result follows the filter
            // exactly as shown. Before the first FillList it is an empty list.
            get { ListCollectionView v = Issues.ItemsSource as ListCollectionView; return (v == null ? null : v.Cast<GapRow>().ToList()) ?? new List<GapRow>(); }
        }

        //-------------------------------------------------------------
        private string BoardsFolder
        {
            get
            {
                ModelContext model = current;
                // With no model, or an unsaved one, there is no folder, and the window then shows
                // no store.
                if (model == null || model.IsUnsaved) return null;
                // The model's own folder wins. Otherwise the folder comes from the board settings
                // entry for the model key, which can also be null.
                return !string.IsNullOrEmpty(model.BoardsFolder) ? model.BoardsFolder : board.Model(model.Key, false)?.Folder;
            }
        }

        //-------------------------------------------------------------
        private void Refresh()
        {
            // The note goes into the old selected issue first, because the store and the selection
            // may be replaced below.
            SaveNote();
            board = BoardSettings.Load();
            string folder = BoardsFolder;
            ModelNow.Text = current == null ? "No model" : current.Name;
            // The store is rebuilt only when there is none, there is no folder, or the CeilingGaps
            // path differs ignoring case. Refreshing the same model therefore keeps the loaded
            // store and its selection.
            if (store == null || folder == null || !string.Equals(store.Root, Path.Combine(folder, "CeilingGaps"), StringComparison.OrdinalIgnoreCase))
            {
                // Hides any marker from the previous model before the store changes.
                LetGo();
                store = folder == null ? null : new GapStore(folder);
                store?.Load();
                selected = null;
                FillList();
            }
            // The Check button needs a store and a host, and no check may be running.
            CheckNow.IsEnabled = store != null && host != null && !busy;
            UpdateLast();
        }

        //-------------------------------------------------------------
        /// <summary>Shows or hides the detail sections and describes the check in the
        /// Check button's tooltip.</summary>
        private void ApplyShow()
        {
            // Settings are loaded again here because this method also runs on every
            // LorreNiaSettings.Changed.
            LorreNiaSettings options = LorreNiaSettings.Load();
            ShowDetails.Visibility = options.GapShowDetails ? Visibility.Visible : Visibility.Collapsed;
            ShowNote.Visibility = options.GapShowNote ? Visibility.Visible : Visibility.Collapsed;
            ShowHistory.Visibility = options.GapShowHistory ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip is built from the current options. For example, a MinGapMm of 2.5 shows
            // "2.5" and 3 shows "3", since the format is "0.#".
            CheckNow.ToolTip = "Measure every ceiling edge against the walls"
                + (options.Gap.Columns ? " and columns" : "") + ": gaps over " + options.Gap.MinGapMm.ToString("0.#") + " mm, "
                + "a wall up to " + options.Gap.SearchMm.ToString("0") + " mm away, stretches of "
                + options.Gap.MinLengthMm.ToString("0") + " mm or more (change: the gear). "
                + "Checking again updates the same gaps.";
        }
        #region OPTIONS

        //-------------------------------------------------------------
        /// <summary>Lays out the gear's menu: every option is saved at once.</summary>
        private void BuildOptions()
        {
            // Each row saves through GapSetting as soon as its value changes. The Number rows
            // clamp to the given ranges, for example 0 to 1000 mm for the gap size.
            StackPanel panel = OptionRows.Dropdown(Flyout, 380);
            LorreNiaSettings all = LorreNiaSettings.Load();
            // Stored settings may hold no Gap options. The menu then shows the defaults.
            GapCheckOptions options = all.Gap ?? new GapCheckOptions();
            Style header = (Style)FindResource("SectionHeader");

            OptionRows.Header(panel, "MEASURE", header).Margin = new Thickness(0, 0, 0, 4);
            OptionRows.Number(panel, "Report gaps larger than", options.MinGapMm, "mm", 0, 1000, v => GapSetting(o => o.Gap.MinGapMm = v), "A gap or overlap this small or smaller counts as touching", 200);
            OptionRows.Number(panel, "Look for a wall or column up to", options.SearchMm, "mm", 1, 5000, v => GapSetting(o => o.Gap.SearchMm = v), "Farther than this, the edge is open", 200);
            OptionRows.Number(panel, "Measure every", options.StepMm, "mm", 10, 2000, v => GapSetting(o => o.Gap.StepMm = v), null, 200);
            OptionRows.Number(panel, "Skip stretches shorter than", options.MinLengthMm, "mm", 0, 5000, v => GapSetting(o => o.Gap.MinLengthMm = v), "Shorter ones (corner noise) are only logged", 200);
            OptionRows.Check(panel, "Also ceilings running into a wall or column (overlaps)", options.Overlaps, v => GapSetting(o => o.Gap.Overlaps = v), null);
            OptionRows.Check(panel, "Check against columns too", options.Columns, v => GapSetting(o => o.Gap.Columns = v), null);
            OptionRows.Check(panel, "Only the ceilings in the active view", options.ActiveViewOnly, v => GapSetting(o => o.Gap.ActiveViewOnly = v), null);
            OptionRows.Check(panel, "A picture of each new gap (slower)", options.Pictures, v => GapSetting(o => o.Gap.Pictures = v), null);
            // The delay is kept as an int, so 250.7 ms is saved as 250.
            OptionRows.Number(panel, "Wait before each picture", all.GapPictureDelayMs, "ms", 0, 10000, v => GapSetting(o => o.GapPictureDelayMs = (int)v), null, 200);

            OptionRows.Header(panel, "SHOW FOR THE CHOSEN GAP", header);
            OptionRows.Check(panel, "Details (ceiling, wall, size, level, who found it)", all.GapShowDetails, v => GapSetting(o => o.GapShowDetails = v), null);
            OptionRows.Check(panel, "Note", all.GapShowNote, v => GapSetting(o => o.GapShowNote = v), null);
            OptionRows.Check(panel, "History", all.GapShowHistory, v => GapSetting(o => o.GapShowHistory = v), null);
        }

        //-------------------------------------------------------------
        /// <summary>Changes a copy of the settings (with check options) and saves it.</summary>
        internal static void GapSetting(Action<LorreNiaSettings> change)
        {
            // The loaded settings are copied, so the change goes into the copy and not into the
            // instance returned by Load.
            LorreNiaSettings settings = LorreNiaSettings.Load().Copy();
            // Guards the change lambdas, such as o => o.Gap.MinGapMm = v, against a null Gap.
            if (settings.Gap == null) settings.Gap = new GapCheckOptions();
            change(settings);
            settings.Save();
        }

        //-------------------------------------------------------------
        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            // The board settings, including the display name written into issues, are reloaded
            // only when the settings window reports true.
            if (SettingsWindow.Open(this, "General")) board = BoardSettings.Load();
        }

        //-------------------------------------------------------------
        private void CheckClick(object sender, RoutedEventArgs e)
        {
            // Reads the options at the moment of the click, so the latest menu changes apply.
            RunCheck(LorreNiaSettings.Load().Gap ?? new GapCheckOptions());
        }

        //-------------------------------------------------------------
        /// <summary>A full check with these options, the same as the Check button.
        /// done hears a one-line result.</summary>
        public void RunCheck(GapCheckOptions o, Action<string> done = null)
        {
            // Without a store or host, the status line explains and done receives "no model".
            // While a check runs, the call returns quietly and done is never called.
            if (store == null || host == null) { Note("Open a saved model first: the results are kept in a folder next to it."); if (done != null) done("no model"); return; }
            if (busy) return;
            // The pending note is saved and any marker hidden before the check starts, so neither
            // is lost or left up during it.
            SaveNote();
            LetGo();
            busy = true;
            CheckNow.IsEnabled = false;
            Progress("Checking the ceilings against the walls and columns...");
            // The result arrives through a callback. Both paths end with Finished, which clears
            // busy again.
            host.RunGapCheck(o, delegate(GapCheckResult result)
            {
                if (result.Error != null)
                {
                    Finished(result.Error, done);
                    // The message box comes after Finished, so the button is already enabled
                    // behind it.
                    MessageBox.Show(this, result.Error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                AddResults(result, o, done);
            });
        }

        //-------------------------------------------------------------
        /// <summary>Merges a check into the kept gaps. Findings already kept with the
        /// same measurement stay; moved ones update; no longer found become fixed;
        /// new ones are added one after the other.</summary>
        private void AddResults(GapCheckResult result, GapCheckOptions used, Action<string> done)
        {
            // Reloads the store so that issues written since the last load are merged too.
            store.Load();
            // Kept issues are indexed by Key. For duplicate keys the first issue wins, and issues
            // without a key are never matched and never fixed automatically.
            Dictionary<string, GapIssue> kept = store.Issues.Where(i => i.Key != null).GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First());
            HashSet<string> found = new HashSet<string>();
            List<GapFinding> fresh = new List<GapFinding>();
            int updated = 0, repeated = 0, resolved = 0;
            DateTime now = DateTime.UtcNow;
            string person = board.EffectiveDisplayName;

            foreach (GapFinding f in result.Findings)
            {
                // Collects every key this check reported. The second loop uses the set to find
                // issues that are gone.
                found.Add(f.Key);
                GapIssue existing;
                // Unmatched findings wait until the list is refreshed and are then added one by
                // one by the chain below.
                if (!kept.TryGetValue(f.Key, out existing)) { fresh.Add(f); continue; }
                string before = existing.Title;
                // Fill takes over the new measurement. Comparing Title before and after shows
                // whether the measurement moved.
                existing.Fill(f);
                existing.CheckedUtc = now;
                // A Fixed issue found again is reopened. An Ignored one keeps its status but still
                // gets the new measurement, and an unchanged Open one only gets the new
                // CheckedUtc.
                if (existing.Status == "Fixed")
                {
                    existing.Status = "Open";
                    existing.StatusBy = "check";
                    existing.Log("Open again: found again by the check");
                    ++repeated;
                }
                else if (existing.Title != before)
                {
                    existing.Log("Now " + existing.Range + " (was " + before + ")");
                    ++updated;
                }
                Persist(existing);
            }

            // Works on a copy of the issues. Only Open issues that were not found become Fixed;
            // Fixed and Ignored ones keep their status, but their check time moves.
            foreach (GapIssue i in store.Issues.ToList())
            {
                if (i.Key == null || found.Contains(i.Key)) continue;
                i.CheckedUtc = now;
                if (i.Status == "Open")
                {
                    i.Status = "Fixed";
                    i.StatusBy = "check";
                    i.Log("Fixed: not found any more by the check");
                    ++resolved;
                }
                Persist(i);
            }

            // Every finding that is not a Gap is counted as an overlap.
            int gaps = result.Findings.Count(f => f.Kind == FindingKind.Gap);
            int overlaps = result.Findings.Count - gaps;
            // For example: "12 ceiling(s) checked against 40 wall(s) and 6 column(s): 3 gap(s), 1
            // overlap(s). 2 new, 1 changed, 0 found again, 1 fixed."
            string summary = result.Ceilings + " ceiling(s) checked against " + result.Walls + " wall(s) and " + result.Columns + " column(s): "
                + gaps + " gap(s), " + overlaps + " overlap(s). " + fresh.Count + " new, " + updated + " changed, "
                + repeated + " found again, " + resolved + " fixed."
                + (result.Skipped.Count > 0 ? " " + result.Skipped.Count + " ceiling(s) skipped (sloped / no sketch)." : "");
            Log.Write("ceiling gaps: " + summary);
            // The issue times above are UTC, but this line uses local time because it is shown as
            // written.
            store.LastCheck = DateTime.Now.ToString("dd MMM HH:mm") + " by " + person + ": " + summary;
            // Shows the merged issues before any new ones are added.
            FillList();

            // A self-calling chain adds each new finding only after the previous one is done, so
            // NextNumber hands out numbers in order. The variable starts as null so the delegate
            // can refer to itself.
            int idx = 0;
            Action next = null;
            next = delegate
            {
                if (idx >= fresh.Count)
                {
                    // After the last picture, the marker used for the shots is hidden.
                    if (used.Pictures) host.ShowMarker(null, null, false);
                    Finished(summary, done);
                    return;
                }
                GapFinding f = fresh[idx++];
                // The number, finder and times are set when the issue is created. The camera is
                // worked out from the finding for later jumps and pictures.
                GapIssue issue = new GapIssue { Number = store.NextNumber(), FoundBy = person, FoundUtc = now, CheckedUtc = now, Camera = GapViews.CameraFor(f) };
                issue.Fill(f);
                issue.Log("Found by " + person);
                // idx has already been incremented, so the first finding shows "Adding 1 of 3".
                Progress("Adding " + idx + " of " + fresh.Count + ": " + issue.Title + "...");
                if (!used.Pictures)
                {
                    Add(issue, null);
                    // BeginInvoke lets the window redraw between additions and keeps the call
                    // stack from growing with each finding.
                    Dispatcher.BeginInvoke(new Action(() => next()));
                    return;
                }
                // With pictures, the next finding waits for this capture to finish.
                Picture(issue, b => { Add(issue, b); next(); });
            };
            next();
        }

        //-------------------------------------------------------------
        /// <summary>Shows a gap's marker and camera, waits PictureDelay and captures
        /// the view. The shot is null when no picture could be taken.</summary>
        private void Picture(GapIssue issue, Action<byte[]> done)
        {
            // The marker goes up before the camera moves, so it appears in the picture.
            host.ShowMarker(issue.Marker, null, false);
            // New issues have no Id yet, so their viewpoint id becomes "gap-new".
            host.Restore(new Viewpoint { Id = "gap-" + (issue.Id ?? "new"), Name = issue.Title, Camera = issue.Camera }, delegate(string error)
            {
                // A failed restore is only logged. The capture is still tried with whatever view
                // is showing.
                if (error != null) Log.Write("ceiling gaps: view not shown: " + error);
                // The timer gives the view PictureDelay to settle. It stops on its first tick, so
                // it fires once.
                DispatcherTimer wait = new DispatcherTimer { Interval = PictureDelay };
                wait.Tick += delegate
                {
                    wait.Stop();
                    host.Capture(delegate(CaptureResult result)
                    {
                        if (result != null && result.Error != null) Log.Write("ceiling gaps: picture not taken: " + result.Error);
                        // done is called once with either the shot or null, after an error or a
                        // null result. The marker is left up for the caller.
                        done(result != null && result.Error == null ? result.Shot : null);
                    });
                };
                wait.Start();
            });
        }

        //-------------------------------------------------------------
        private void Add(GapIssue issue, byte[] shot)
        {
            // A failed Add is only logged. The issue is not kept, but the chain still moves on to
            // the next finding.
            try { store.Add(issue, shot); Log.Write("ceiling gaps: #" + issue.Number.ToString("000") + " " + issue.Id + ": " + issue.Title + " " + issue.ObstacleKind + " " + issue.ObstacleId + " along " + issue.LengthMm.ToString("0") + " mm (picture " + (shot == null ? 0 : shot.Length) + " bytes)"); }
            catch (Exception e) { Log.Write("ceiling gaps: not kept: " + e.Message); }
            // Refilling after each addition makes the list grow while a check is still adding
            // gaps.
            FillList();
        }

        //-------------------------------------------------------------
        private void Persist(GapIssue issue)
        {
            // A failed save shows on the status line, and the change stays in memory only.
            try { store.Save(issue); }
            catch (Exception e) { Note("Not saved: " + e.Message); }
        }

        //-------------------------------------------------------------
        private void Finished(string message, Action<string> done)
        {
            busy = false;
            // Ends the busy state begun in RunCheck. The empty Progress call restores the
            // last-check line.
            CheckNow.IsEnabled = store != null && host != null;
            Progress("");
            Note(message);
            UpdateLast();
            FillList();
            if (done != null) done(message);
        }

        //-------------------------------------------------------------
        private void Progress(string message)
        {
            // An empty message means the progress is over, and the line falls back to the last
            // check.
            if (string.IsNullOrEmpty(message)) UpdateLast(); else LastCheck.Text = message;
        }

        //-------------------------------------------------------------
        private void UpdateLast()
        {
            string last = store == null ? null : store.LastCheck;
            // Three cases: no store gives an empty line, a store never checked gives "Not checked
            // yet.", and otherwise the stored summary follows "Last check".
            LastCheck.Text = store == null ? "" : last == null ? "Not checked yet." : "Last check " + last;
            LastCheck.ToolTip = last;
        }
        #endregion
        #region LIST AND DETAILS

        //-------------------------------------------------------------
        /// <summary>Refills the issue list from the store, for the combo's filter.</summary>
        private void FillList()
        {
            // Keeps the selection across the refill. The list's selection wins, and otherwise the
            // issue in the detail pane is used.
            string wanted = ((Issues.SelectedItem as GapRow)?.Id) ?? selected?.Id;
            string status = Filter.SelectedItem as string ?? "Open";
            List<GapIssue> all = store?.Issues ?? new List<GapIssue>();
            // Sorted by level (a null level as ""), then the largest gap first, then by number. On
            // one level, a 30 mm gap comes before a 12 mm one.
            List<GapRow> rows = all.Where(i => status == "All" || i.Status == status)
                .OrderBy(i => i.Level ?? "").ThenByDescending(i => i.MaxMm).ThenBy(i => i.Number)
                .Select(i => new GapRow { Issue = i, Group = GroupOf(i) }).ToList();
            ListCollectionView view = new ListCollectionView(rows);
            // Groups the rows by GapRow.Group, which is the uppercased level.
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            // Suppresses Selected while the source and selection are swapped. The finally block
            // clears the flag even if binding throws.
            loading = true;
            try { Issues.ItemsSource = view; Issues.SelectedItem = rows.FirstOrDefault(r => r.Id == wanted); }
            finally { loading = false; }
            int open = all.Count(i => i.Status == "Open"), fixedCount = all.Count(i => i.Status == "Fixed"), ignored = all.Count(i => i.Status == "Ignored");
            Subtitle.Text = all.Count == 0 ? "Ceiling gaps" : open == 1 ? "1 open gap" : open == 0 ? "No open gap" : open + " open gaps";
            Subtitle.ToolTip = fixedCount + " fixed, " + ignored + " ignored";
            // The message depends on the case: no model, an unsaved model, no check yet, or a
            // filter that hides everything.
            Empty.Text = store == null ? (current == null ? "Open a Revit model." : "Save the model first: the gaps are kept in a folder next to it.")
                : all.Count == 0 ? "No check yet.\nPress  Check ceilings."
                : rows.Count == 0 ? (status == "Open" ? "No open gap." : "Nothing " + (status == "All" ? "" : status.ToLowerInvariant() + " ") + "to show.") : "";
            Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The shown issue is fetched from the store by id. When the old selection is filtered
            // out, the detail pane hides.
            Show(store == null ? null : store.Get((Issues.SelectedItem as GapRow)?.Id));
        }

        //-------------------------------------------------------------
        private static string GroupOf(GapIssue i)
        {
            // Issues without a level are grouped under "NO LEVEL".
            string level = string.IsNullOrEmpty(i.Level) ? "No level" : i.Level;
            return level.ToUpperInvariant();
        }

        //-------------------------------------------------------------
        private void FilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the change made while the constructor fills the combo.
            if (IsLoaded) FillList();
        }

        //-------------------------------------------------------------
        private void Selected(object sender, SelectionChangedEventArgs e)
        {
            // Skips selections made from code and re-selections of the same id, so the note box is
            // not reset.
            if (loading) return;
            GapIssue next = (Issues.SelectedItem as GapRow)?.Issue;
            if (next?.Id == selected?.Id) return;
            // Saves the old issue's note and hides its marker before the new issue is shown.
            SaveNote();
            LetGo();
            Show(next);
        }

        //-------------------------------------------------------------
        /// <summary>Selects a gap by its id in the current filter (else change to All).</summary>
        public void Select(string id)
        {
            FillList();
            // When the filter hides the gap, it switches to All and refills. If the id is unknown,
            // nothing ends up selected.
            if (!Rows.Any(r => r.Id == id)) { Filter.SelectedItem = "All"; FillList(); }
            Issues.SelectedItem = Rows.FirstOrDefault(r => r.Id == id);
        }

        //-------------------------------------------------------------
        /// <summary>Shows one gap's detail and change log (and picture).</summary>
        private void Show(GapIssue issue)
        {
            // With no issue, the pane shows the empty state and selected is cleared, so SaveNote
            // has nothing to write.
            if (issue == null) { selected = null; Detail.Visibility = Visibility.Collapsed; NoSelection.Visibility = Visibility.Visible; return; }
            // Tells whether the same issue is being redrawn, so text still being typed in the note
            // box is kept.
            bool samePick = selected?.Id == issue.Id;
            selected = issue;
            Detail.Visibility = Visibility.Visible;
            NoSelection.Visibility = Visibility.Collapsed;

            // A throwaway row is used only for its colours and sub text.
            GapRow view = new GapRow { Issue = issue };
            Headline.Text = issue.Title;
            Marker.Fill = view.SeverityBrush;
            SubText.Text = view.Sub + (string.IsNullOrEmpty(issue.Level) ? "" : "  ·  " + issue.Level);
            StatusPill.Background = view.StatusBrush;
            StatusText.Foreground = view.StatusTextBrush;
            StatusText.Text = issue.Status;
            bool open = issue.Status == "Open";
            Fix.Visibility = Ignore.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            Reopen.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            Ceiling.Text = issue.CeilingId + "  '" + issue.CeilingType + "'";
            ObstacleKind.Text = issue.ObstacleKind ?? "Wall";
            Obstacle.Text = issue.ObstacleId + "  '" + issue.ObstacleType + "'";
            // For example, a gap along 850 mm reads "stops <range> short of it, along 850 mm". The
            // mean is added only when the minimum and maximum round apart, so 14.6 and 15.4 (both
            // 15) add nothing.
            GapText.Text = (issue.Kind == FindingKind.Gap ? "stops " + issue.Range + " short of it" : "runs " + issue.Range + " into it")
                + ", along " + issue.LengthMm.ToString("0") + " mm"
                + (Math.Round(issue.MinMm) == Math.Round(issue.MaxMm) ? "" : " (mean " + issue.MeanMm.ToString("0") + " mm)");
            Place.Text = string.Join("  ·  ", new[] { issue.Level, issue.Location }.Where(s => !string.IsNullOrEmpty(s)));
            Provenance.Text = When(issue.FoundUtc) + " by " + issue.FoundBy + "  ·  checked " + When(issue.CheckedUtc);

            // Shows the newest history entries first, at most eight.
            HistoryText.Text = issue.History.Count == 0 ? "" : string.Join("\n", issue.History.AsEnumerable().Reverse().Take(8));
            // The note box is overwritten unless the same issue is redrawn while the user types in
            // it. The loading flag keeps SaveNote out during the set.
            if (!samePick || !NoteBox.IsKeyboardFocusWithin) { loading = true; try { NoteBox.Text = issue.Note ?? ""; } finally { loading = false; } }

            // A missing or unreadable picture gives null, and the guide text then shows in its
            // place.
            BitmapSource shot = Shot(store.ReadShot(issue));
            Proof.Source = shot;
            Guide.Visibility = shot == null ? Visibility.Visible : Visibility.Collapsed;

            // Going to the gap or taking its picture again needs a host and a saved camera.
            GoToButton.IsEnabled = TakeAgainItem.IsEnabled = host != null && issue.Camera != null;
            SelectItem.IsEnabled = host != null;
            Back.IsEnabled = host?.CanGoBack ?? false;
        }

        //-------------------------------------------------------------
        /// <summary>Opens the More button's menu under it.</summary>
        private void ShowMore(object sender, RoutedEventArgs e)
        {
            // Placing the menu under the More button before opening it.
            More.ContextMenu.PlacementTarget = More;
            More.ContextMenu.IsOpen = true;
        }
        private void ProofPreview(object sender, MouseButtonEventArgs e) { Enlarge(sender, e); }

        //-------------------------------------------------------------
        /// <summary>Enlarges the gap's picture (and the gaps around it) in the image viewer.</summary>
        private void Enlarge(object sender, RoutedEventArgs e)
        {
            if (selected == null || store == null) return;
            // The viewer pages through the visible rows. If the filter hides the selected gap, it
            // is put first so the start index stays valid.
            List<GapIssue> all = Rows.Select(r => r.Issue).ToList();
            if (!all.Contains(selected)) all.Insert(0, selected);
            ImageViewer.Show(this, all.Select(Viewer).ToList(), all.IndexOf(selected));
        }

        //-------------------------------------------------------------
        private ViewerImage Viewer(GapIssue g)
        {
            // Each picture is read from the store only when the viewer asks for it through Load.
            return new ViewerImage
            {
                Title = "#" + g.Number.ToString("000") + "  " + g.Title + "  ·  " + (g.ObstacleKind ?? "Wall").ToLowerInvariant() + " " + g.ObstacleId,
                Load = () => Shot(store.ReadShot(g))
            };
        }

        //-------------------------------------------------------------
        private void SetStatus(object sender, RoutedEventArgs e)
        {
            GapIssue s = selected;
            // The clicked control's Tag carries the new status string, "Fixed", "Ignored" or
            // "Open".
            string status = (string)((FrameworkElement)sender).Tag;
            if (s == null) return;
            // Choosing the current status only redraws the pane and writes nothing.
            if (s.Status == status) { Show(s); return; }
            s.Status = status;
            s.StatusBy = board.EffectiveDisplayName;
            s.Log(status + " by " + s.StatusBy);
            Persist(s);
            Note("#" + s.Number.ToString("000") + " is now " + status + ".");
            // Under the Open filter a fixed or ignored gap leaves the list, and the detail pane
            // then hides.
            FillList();
        }
        /// <summary>The note box lost the keyboard focus.</summary>
        private void NoteLeft(object sender, KeyboardFocusChangedEventArgs e)
        {
            SaveNote();
        }

        //-------------------------------------------------------------
        /// <summary>Saves the note box into the chosen gap; writes only a real change.</summary>
        private void SaveNote()
        {
            GapIssue s = selected;
            if (s == null || loading || store == null) return;
            // Trailing spaces and line breaks are trimmed, so "a note  " is no change from "a
            // note".
            string note = NoteBox.Text.TrimEnd();
            if (note == (s.Note ?? "")) return;
            s.Note = note;
            Persist(s);
            Note("Note saved.");
        }
        //-------------------------------------------------------------
        /// <summary>The Go to button: shows the chosen gap in the model.</summary>
        private void GoToTab(object sender, RoutedEventArgs e)
        {
            if (selected == null) return;
            GoTo(selected);
        }

        //-------------------------------------------------------------
        /// <summary>Moves the model view to the gap's camera and shows its marker.</summary>
        public void GoTo(GapIssue g)
        {
            // Needs a host and a camera. A second click on the same gap while its restore is
            // pending is ignored.
            if (host == null || g.Camera == null || jumping == g.Id) return;
            jumping = g.Id;
            Note("Going to #" + g.Number.ToString("000") + "...");
            host.Restore(new Viewpoint { Id = "gap-" + g.Id, Name = g.Title, Camera = g.Camera }, delegate(string error)
            {
                // jumping is cleared first in the callback, so a later GoTo can run even after an
                // error.
                jumping = null;
                Back.IsEnabled = host.CanGoBack;
                if (error != null)
                {
                    Note(error);
                    Log.Write("ceiling gaps: #" + g.Number.ToString("000") + " not shown: " + error);
                    MessageBox.Show(this, error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Log.Write("ceiling gaps: #" + g.Number.ToString("000") + " shown");
                if (g.Marker != null)
                {
                    host.ShowMarker(g.Marker, null, false);
                    // Records that the marker is up, so LetGo hides it later.
                    preview = true;
                }
                Note("Showing #" + g.Number.ToString("000") + " " + g.Title + ".  ← Back puts the previous camera back.");
            });
        }

        //-------------------------------------------------------------
        /// <summary>Puts the previous camera back.</summary>
        private void GoBack(object sender, RoutedEventArgs e)
        {
            if (host == null || !host.CanGoBack) return;
            // Hides the marker before the previous camera is restored. Jumped then reports the
            // result.
            LetGo();
            host.Back(Jumped);
        }
        //-------------------------------------------------------------
        /// <summary>Selects the wall and the ceiling in the model.</summary>
        private void SelectElements(object sender, RoutedEventArgs e)
        {
            GapIssue s = selected;
            if (s == null || host == null) return;
            // Empty ids are dropped, so only the ceiling or only the obstacle may be selected.
            List<string> ids = new[] { s.CeilingUniqueId, s.ObstacleUniqueId }.Where(id => !string.IsNullOrEmpty(id)).ToList();
            host.SelectElements(ids, delegate(string error) { Note(error ?? "Ceiling and " + (s.ObstacleKind ?? "wall").ToLowerInvariant() + " selected in Revit."); });
        }

        //-------------------------------------------------------------
        /// <summary>Takes the gap's picture again (the Revit view changes).</summary>
        private void TakeAgain(object sender, RoutedEventArgs e)
        {
            GapIssue s = selected;
            // Blocked during a check, because the picture chain and the check share the host's
            // view.
            if (s == null || host == null || busy) return;
            Note("Taking the picture of #" + s.Number.ToString("000") + " again...");
            Picture(s, delegate(byte[] shot)
            {
                // Picture left the marker up, so LetGo must hide it later.
                preview = true;
                if (shot == null) { Note("The picture could not be taken (a 3D view must be open)."); return; }
                // A failed save stops here, before the pane is redrawn.
                try { store.SaveShot(s, shot); s.Log("New picture"); Persist(s); }
                catch (Exception e2) { Note("Not saved: " + e2.Message); return; }
                Show(s);
                Note("New picture of #" + s.Number.ToString("000") + ".");
            });
        }

        //-------------------------------------------------------------
        /// <summary>Hides the marker, if one is showing.</summary>
        private void LetGo()
        {
            // Hides a marker only if this window put it up, so markers from other sources stay.
            if (!preview || host == null) return;
            preview = false;
            host.ShowMarker(null, null, false);
        }
        //-------------------------------------------------------------
        private void ExportClick(object sender, RoutedEventArgs e)
        {
            // Exports the visible rows, so the current filter applies to the workbook.
            IReadOnlyList<GapRow> rows = Rows;
            if (rows.Count == 0) { Note("Nothing to export."); return; }
            SaveFileDialog dialog = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Ceiling gaps - " + BoardLibrary.SafeName(current?.Name ?? "model") + " - " + DateTime.Now.ToString("yyyy-MM-dd") + ".xlsx" };
            if (dialog.ShowDialog(this) != true) return;
            try { Export(dialog.FileName, rows.Select(r => r.Issue).ToList()); Note("Saved " + dialog.FileName); }
            catch (Exception ex) { Note("Not saved: " + ex.Message); }
        }

        //-------------------------------------------------------------
        /// <summary>The register: one row per gap with the picture placed in the sheet.</summary>
        public void Export(string path, IList<GapIssue> issues)
        {
            XlsxSheet sheet = new XlsxSheet { Name = "Ceiling gaps" };
            // Headers and Widths are parallel lists, 14 entries each, in the order of the cells
            // below.
            sheet.Headers.AddRange(new[] { "#", "Picture", "Status", "Severity", "Kind", "Gap / overlap (mm)", "Length (mm)", "Level", "Location", "Ceiling", "Wall / column", "Note", "Found", "Checked" });
            sheet.Widths.AddRange(new[] { 50d, 250, 80, 75, 70, 110d, 90, 110, 130, 200d, 220, 240, 150, 120 });
            foreach (GapIssue issue in issues)
            {
                XlsxCell shot = new XlsxCell();
                byte[] bytes = store.ReadShot(issue);
                BitmapSource source = Shot(bytes);
                if (source != null)
                {
                    // Pictures are scaled to 240 wide. A 1200×800 shot gives a ratio of 0.2 and a
                    // height of 160.
                    double ratio = 240.0 / source.PixelWidth;
                    shot.Pictures.Add(new XlsxPicture { Bytes = bytes, Width = 240, Height = (int)Math.Round(source.PixelHeight * ratio) });
                }
                // Any severity other than High or Medium gets the third fill.
                string fill = issue.Severity == "High" ? "FDE2E2" : issue.Severity == "Medium" ? "FDF0D5" : "E3EDF7";
                sheet.Rows.Add(new List<XlsxCell>
                {
                    new XlsxCell { Text = issue.Number.ToString("000") },
                    shot,
                    new XlsxCell { Text = issue.Status },
                    new XlsxCell { Text = issue.Severity, Fill = fill },
                    new XlsxCell { Text = issue.Kind.ToString() },
                    new XlsxCell { Text = issue.Range.Replace(" mm", "") },
                    new XlsxCell { Text = issue.LengthMm.ToString("0") },
                    new XlsxCell { Text = issue.Level },
                    new XlsxCell { Text = issue.Location },
                    new XlsxCell { Text = issue.CeilingId + " '" + issue.CeilingType + "'" },
                    new XlsxCell { Text = issue.ObstacleKind + " " + issue.ObstacleId + " '" + issue.ObstacleType + "'" },
                    new XlsxCell { Text = issue.Note },
                    new XlsxCell { Text = issue.FoundUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " " + issue.FoundBy },
                    new XlsxCell { Text = issue.CheckedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") }
                });
                // The row fits the picture plus 8, for example 168 for a 160-high picture. Rows
                // without one are 22 high.
                sheet.Heights.Add(shot.Pictures.Count > 0 ? shot.Pictures[0].Height + 8 : 22);
            }
            XlsxWriter.Write(path, sheet);
        }
        #endregion
        #region LOOK

        //-------------------------------------------------------------
        private void ApplyLook()
        {
            // Restyles the window and sets the toggle to offer the opposite look.
            bool dark = Theme.ToolIsDark();
            Theme.ApplyTool(this, dark);
            Colours.Content = dark ? "☀" : "☾";
            Colours.ToolTip = dark ? "Light look" : "Dark look";
        }

        //-------------------------------------------------------------
        private void ToggleLook(object sender, RoutedEventArgs e)
        {
            // Flips the tool theme between dark and light.
            Theme.SetToolTheme(!Theme.ToolIsDark());
        }
        #endregion
        #region HELPERS

        //-------------------------------------------------------------
        /// <summary>Shows a short message on the status line ("Last check" has its
        /// own line).</summary>
        private void Note(string message)
        {
            Status.Text = message;
        }
        private static string When(DateTime t)
        {
            // An unset time, such as the check time of an issue never checked, shows as empty.
            if (t == default(DateTime)) return "";
            DateTime local = t.ToLocalTime(), today = DateTime.Today;
            // Today and yesterday show only the time. Other days this year use "dd MMM HH:mm", and
            // earlier years "dd MMM yyyy" with no time.
            if (local.Date == today) return "today " + local.ToString("HH:mm");
            if (local.Date == today.AddDays(-1)) return "yesterday " + local.ToString("HH:mm");
            return local.ToString(local.Year == today.Year ? "dd MMM HH:mm" : "dd MMM yyyy");
        }

        //-------------------------------------------------------------
        private static BitmapSource Shot(byte[] bytes)
        {
            if (bytes == null) return null;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream is no longer needed
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new System.IO.MemoryStream(bytes);
                image.EndInit();
                // Freezing makes the image read-only and usable from other threads.
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
        #endregion
        #region WINDOW

        //-------------------------------------------------------------
        private static Brush Brush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only and can be shared by every row.
            brush.Freeze();
            return brush;
        }

        //-------------------------------------------------------------
        private void Jumped(string settled)
        {
            // Called when the host has put the previous camera back. A null message gets the
            // default text.
            Back.IsEnabled = host.CanGoBack;
            Note(settled ?? "Previous camera put back.");
        }

        //-------------------------------------------------------------
        /// <summary>Puts the window where it was last time, with its size and on-top choice.</summary>
        private void RestorePlace()
        {
            windowFit = new WindowFit(this);
            // A saved width of 500 or less, or a height of 300 or less, falls back to 980 by 660,
            // as on a first run with zero prefs.
            windowFit.Restore(prefs.Left, prefs.Top, prefs.Width > 500 ? prefs.Width : 980, prefs.Height > 300 ? prefs.Height : 660, prefs.Maximized);
            Topmost = prefs.Topmost;
            TopmostButton.IsChecked = Topmost;
        }

        //-------------------------------------------------------------
        private void ToggleTopmost(object sender, RoutedEventArgs e)
        {
            Topmost = TopmostButton.IsChecked == true;
        }

        //-------------------------------------------------------------
        private void Close(object sender, RoutedEventArgs e) { Close(); }

        //-------------------------------------------------------------
        /// <summary>Saves the note, hides the marker and remembers the size and place.</summary>
        private void Memorize(object sender, CancelEventArgs e)
        {
            SaveNote();
            // Clears busy so a closing window holds no check state, then hides any marker it put
            // up.
            busy = false;
            LetGo();
            if (!shown) return;
            // Normal bounds are stored, so a maximised window remembers its restored size and
            // place.
            Rect bounds = windowFit.NormalBounds;
            prefs.Left = bounds.Left; prefs.Top = bounds.Top; prefs.Width = bounds.Width; prefs.Height = bounds.Height;
            prefs.Maximized = windowFit.IsFilled;
            prefs.Topmost = Topmost;
            prefs.Save();
        }
        private void Minimise(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        //-------------------------------------------------------------
        private void Maximise(object sender, RoutedEventArgs e)
        {
            // WindowFit tracks the filled state that Memorize saves as Maximized.
            windowFit.Toggle();
        }
        #endregion

        /// <summary>One row of the issue list: a ceiling gap with its texts and colours.</summary>
        public sealed class GapRow
        {
            /// <summary>
            /// Every property reads Issue when asked, so a row shows the issue's current values.
            /// Issue must be set before the row is bound.
            /// </summary>
            public GapIssue Issue { get; set; }
            public string Id { get { return Issue.Id; } }
            public string Title { get { return Issue.Title; } }
            public string NumberText { get { return "#" + Issue.Number.ToString("000"); } }
            public string Sub { get { return (Issue.ObstacleKind ?? "Wall").ToLowerInvariant() + " " + Issue.ObstacleId
                + "  ·  along " + Issue.LengthMm.ToString("0") + " mm" + (string.IsNullOrEmpty(Issue.Location) ? "" : "  ·  " + Issue.Location); } }
            public string Group { get; set; }
            public string Status { get { return Issue.Status; } }
            /// <summary>
            /// The status label shows only for issues that are no longer open.
            /// </summary>
            public Visibility StatusVisibility { get { return Issue.Status == "Open" ? Visibility.Collapsed : Visibility.Visible; } }
            /// <summary>
            /// Any severity other than High or Medium gets the quiet colour.
            /// </summary>
            public Brush SeverityBrush { get { return Issue.Severity == "High" ? Danger : Issue.Severity == "Medium" ? Warning : Quiet; } }
            public string SeverityText { get { return Issue.Severity; } }
            /// <summary>
            /// The pill colours for Open, Fixed and every other status. A new frozen brush is made
            /// on each get.
            /// </summary>
            public Brush StatusBrush { get { return Issue.Status == "Open" ? Brush(253, 236, 236) : Issue.Status == "Fixed" ? Brush(227, 246, 232) : Brush(236, 238, 241); } }
            public Brush StatusTextBrush { get { return Issue.Status == "Open" ? Brush(192, 43, 49) : Issue.Status == "Fixed" ? Brush(30, 123, 58) : Brush(91, 99, 107); } }
        }
    }
}
