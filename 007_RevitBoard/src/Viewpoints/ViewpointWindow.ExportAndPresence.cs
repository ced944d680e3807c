/*
 * Builds the viewpoint table's columns, exports the rows currently shown to an xlsx workbook with
 * view snapshots and attached images, and tracks which team members have the same store open. The
 * constructor wires timers, ink, focus and close events. ShowSingle and SetModelContext switch the
 * model, and EnsureModeContext rebuilds the store, list and folder watcher only when the
 * viewpoints root changes. A FileSystemWatcher on that root resyncs presence at once for files
 * under .presence and restarts rescanTimer for anything else. Refresh pulls the mirror, rewrites
 * this user's presence, rescans, and notifies about other authors' new entries and comments by
 * comparing comment counts against knownComments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using RevitBoard.Storage;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using StrokeCollection = System.Windows.Ink.StrokeCollection;
using Point = System.Windows.Point;
using RevitBoard.Viewpoints.Sync;

namespace RevitBoard.Viewpoints
{
    public partial class ViewpointWindow : Window
    {
        /// <summary>
        /// ExportExcel_Click reads this collection through its default collection view, so any sort
        /// or filter applied to that view decides which rows are exported and in what order.
        /// </summary>
        private readonly ObservableCollection<RowVm> rows = new ObservableCollection<RowVm>();
        private string mode = "issues";
        private readonly HashSet<string> notified = new HashSet<string>();
        private bool windowActive = true;
        /// <summary>
        /// Replaced as a whole by StartWatching and SyncPresence rather than changed in place;
        /// Others exposes the current list read-only.
        /// </summary>
        private List<PresenceInfo> others = new List<PresenceInfo>();
        private readonly Dictionary<string, (DateTime at, BitmapSource image)> shots = new Dictionary<string, (DateTime, BitmapSource)>();
        private int lastIndex = -1;
        private Color inkColor = markupColors[0].Item2;
        /// <summary>
        /// Outside table mode, IsEditing treats any value other than "View" as editing; the
        /// constructor starts it at "View" through SelectColumn.
        /// </summary>
        private string column = "View";
        /// <summary>
        /// Snapshot of comment count per entry id, taken after each changed scan, that NotifyNew
        /// diffs against to find what is new.
        /// </summary>
        private Dictionary<string, int> knownComments = new Dictionary<string, int>();

        public IReadOnlyList<PresenceInfo> Others => others;

        public ViewpointStore Store => store;

        /// <summary>
        /// Null when there is no model or it is unsaved; an explicit BoardsFolder wins, otherwise
        /// the folder stored in settings for the model key is used, which may itself be null.
        /// </summary>
        private string ModelFolder
        {
            get
            {
                ModelContext model = currentModel;
                if (model == null || model.IsUnsaved) return null;
                if (!string.IsNullOrEmpty(model.BoardsFolder)) return model.BoardsFolder;
                return settings.Model(model.Key, false)?.Folder;
            }
        }

        /// <summary>
        /// Settings are reloaded on every read, and a negative delay is clamped to zero.
        /// </summary>
        private static TimeSpan CaptureDelay =>
            TimeSpan.FromMilliseconds(Math.Max(0, LorreNiaSettings.Load().CaptureDelayMs));

        /// <summary>
        /// Only a persistent window loads saved prefs and registers itself as singleWindow; host
        /// and context replace the shared statics only when passed. Both timers are created here
        /// but not started.
        /// </summary>
        public ViewpointWindow(bool persist, IViewpointHost host = null, ModelContext context = null)
        {
            InitializeComponent();
            RevitBoard.Ui.OwnerFocus.Attach(this);
            persistent = persist;
            if (host != null) revitHost = host;
            if (context != null) currentModel = context;
            prefs = persist ? ViewpointPrefs.Load() : new ViewpointPrefs();
            settings = BoardSettings.Load();
            if (persist) singleWindow = this;

            ApplyTheme();
            RevitBoard.Ui.Theme.ToolThemeChanged += ApplyTheme;
            BindColumns();
            BuildDetailsColors();
            SelectColumn("View");
            InitTable();
            WireUp();
            BuildStatusFilter();

            sm.StrokeCollected += OnStrokeCollected;
            sm.StrokeErased += OnStrokeErased;

            Activated += OnWindowActivated;
            Closing += OnWindowClosing;
            Closed += OnWindowClosed;

            // Restarted by OnFolderChanged on each file event, so a burst of changes ends in a
            // single tick.
            rescanTimer = new DispatcherTimer { Interval = rescanDelay };
            rescanTimer.Tick += OnRefreshTick;
            clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            clockTimer.Tick += OnClockTick;
            Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// Passing a null sortPath turns sorting off for the column.
        /// </summary>
        private DataGridTemplateColumn TemplateColumn(string resourceKey, string sortPath)
        {
            var column = new DataGridTemplateColumn { CellTemplate = (DataTemplate)FindResource(resourceKey) };
            column.SortMemberPath = sortPath;
            column.CanUserSort = sortPath != null;
            return column;
        }

        /// <summary>
        /// Every column binds to the row's indexer, so a definition with key "Due" binds to
        /// "[Due]". Check and Date columns go through text converters, a Choice column is an
        /// editable combo box that writes back only on LostFocus, and every other kind becomes a
        /// text column whose third argument is false only for "Number".
        /// </summary>
        private DataGridColumn MakeColumn(ColumnDef def)
        {
            string path = "[" + def.Key + "]";
            switch (def.Kind)
            {
                case "Check":
                    var check = new DataGridCheckBoxColumn();
                    check.Binding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Converter = new CheckTextConverter() };
                    check.SortMemberPath = path;
                    return check;
                case "Date":
                    var picker = new FrameworkElementFactory(typeof(DatePicker));
                    picker.SetBinding(DatePicker.SelectedDateProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Converter = new DateTextConverter() });
                    picker.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                    var dateColumn = new DataGridTemplateColumn();
                    dateColumn.CellTemplate = new DataTemplate { VisualTree = picker };
                    dateColumn.SortMemberPath = path;
                    return dateColumn;
                case "Choice":
                    var combo = new FrameworkElementFactory(typeof(ComboBox));
                    combo.SetValue(ItemsControl.ItemsSourceProperty, def.ChoiceList());
                    combo.SetValue(ComboBox.IsEditableProperty, true);
                    combo.SetBinding(ComboBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
                    var choiceColumn = new DataGridTemplateColumn();
                    choiceColumn.CellTemplate = new DataTemplate { VisualTree = combo };
                    choiceColumn.SortMemberPath = path;
                    return choiceColumn;
                default:
                    return TextColumn(path, false, def.Kind != "Number", null);
            }
        }

        /// <summary>
        /// Pending cell edits are committed before the dialog changes the table definition.
        /// Clearing columnsBuiltFor comes before RebuildColumns and RefreshRows, which show the
        /// saved columns.
        /// </summary>
        private void SaveColumns_Click(object sender, RoutedEventArgs e)
        {
            if (shownTable == null) return;
            CommitGridEdits();
            if (!ColumnsDialog.Edit(this, shownTable)) return;
            SaveTable();
            columnsBuiltFor = null;
            RebuildColumns();
            RefreshRows();
            Notify("Columns saved for everyone using this table.");
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (shownTable == null || store == null) return;
            // The name joins model name, table name and today's date as yyyy-MM-dd, then passes
            // through SafeName; with no model the name starts with " - ".
            string name = BoardLibrary.SafeName($"{currentModel?.Name} - {shownTable.Name} - {DateTime.Now:yyyy-MM-dd}");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = name + ".xlsx"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                List<RowVm> list = CollectionViewSource.GetDefaultView(rows).Cast<RowVm>().ToList();
                ExportExcel(dialog.FileName, list);
                RevitBoard.Ui.Log.Write($"excel export {list.Count} rows of \"{shownTable.Name}\" -> {dialog.FileName}");
                if (MessageBox.Show(this, $"{list.Count} row(s) saved to\n{dialog.FileName}\n\nOpen it now?", "TormeTia",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message is shown to the user.
                RevitBoard.Ui.Log.Write("excel export failed: " + ex);
                MessageBox.Show(this, "The table could not be saved:\n" + ex.Message, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Columns come from the grid in display order through each header's HeaderTag; when the
        /// grid has none, the table's visible columns are used instead. Each row starts at height
        /// 22 and grows to fit pictures and the estimated number of text lines.
        /// </summary>
        public void ExportExcel(string path, IList<RowVm> rows)
        {
            List<ColumnDef> columns = rl.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.Header)
                .OfType<HeaderTag>().Select(h => h.Column).ToList();
            if (columns.Count == 0) columns = shownTable.Columns.Where(c => c.Visible).ToList();

            var sheet = new XlsxSheet { Name = shownTable.Name };
            foreach (ColumnDef def in columns)
            {
                sheet.Headers.Add(def.Title);
                sheet.Widths.Add(def.Width);
            }

            foreach (RowVm row in rows)
            {
                var cells = new List<XlsxCell>();
                double height = 22;
                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnDef def = columns[i];
                    var cell = new XlsxCell { Text = row.ExportText(def) };
                    // Only the built-in View column (not a user-defined one) gets a snapshot of at
                    // most 180x110, which replaces the text and widens the column to the picture
                    // width plus 8.
                    if (!def.Own && def.Key == "View" && row.HasView)
                    {
                        XlsxPicture picture = ViewPicture(row.Entry, 180, 110);
                        if (picture != null)
                        {
                            cell.Pictures.Add(picture);
                            cell.Text = null;
                            height = Math.Max(height, picture.Height + 6);
                            sheet.Widths[i] = Math.Max(sheet.Widths[i], picture.Width + 8);
                        }
                    }
                    // At most the first four attached images are placed, each up to 140x90. The
                    // width starts at 4 and adds picture width plus 4 for each one, so two
                    // 140-wide pictures need 4+144+144=292, and the column is widened to at least
                    // 296.
                    if (!def.Own && def.Key == "Images" && row.Entry.Data.Images.Count > 0)
                    {
                        double width = 4;
                        foreach (string image in row.Entry.Data.Images.Take(4))
                        {
                            XlsxPicture picture = ImagePicture(ReadBytes(ViewpointStore.ImagePath(row.Entry, image)), 140, 90);
                            if (picture != null)
                            {
                                cell.Pictures.Add(picture);
                                width += picture.Width + 4;
                                height = Math.Max(height, picture.Height + 6);
                            }
                        }
                        if (cell.Pictures.Count > 0)
                        {
                            cell.Text = null;
                            sheet.Widths[i] = Math.Max(sheet.Widths[i], width + 4);
                        }
                    }
                    // Status cells take their fill from statusFills when the status has an entry
                    // there; overdue Due cells get a fixed fill.
                    if (!def.Own && def.Key == "Status" && row.Status != null && statusFills.TryGetValue(row.Status, out string fill))
                        cell.Fill = fill;
                    if (!def.Own && def.Key == "Due" && row.IsOverdue)
                        cell.Fill = "FDE2E1";
                    // Estimated lines are line breaks plus one, plus text length divided by
                    // characters per line (column width over 7, at least 8), capped at 8 lines of
                    // 16 units each. For a width of 140 that is 20 characters per line, so 50
                    // characters with one line break give 1+1+2=4 lines, a height of 64.
                    if (cell.Text != null)
                        height = Math.Max(height, 16 * Math.Min(8, 1 + cell.Text.Count(c => c == '\n') + cell.Text.Length / Math.Max(8, (int)(def.Width / 7))));
                    cells.Add(cell);
                }
                sheet.Rows.Add(cells);
                sheet.Heights.Add(height);
            }
            XlsxWriter.Write(path, sheet);
        }

        /// <summary>
        /// Renders the stored screenshot with its ink markup drawn on top, scaled down to fit the
        /// box and never enlarged. A 1920x1080 shot in 180x110 takes scale min(0.09375,
        /// 0.1019)=0.09375, giving 180x101.
        /// </summary>
        private XlsxPicture ViewPicture(ViewpointEntry entry, int maxWidth, int maxHeight)
        {
            BitmapSource shot = LoadBitmap(store.ReadShot(entry), 0);
            if (shot == null) return null;
            StrokeCollection strokes = null;
            byte[] markup = store.ReadMarkup(entry);
            if (markup != null)
            {
                // Markup that fails to load is ignored, so the picture is still made without
                // strokes.
                try { strokes = new StrokeCollection(new MemoryStream(markup)); } catch { }
            }
            double scale = Math.Min(1, Math.Min((double)maxWidth / shot.PixelWidth, (double)maxHeight / shot.PixelHeight));
            int width = Math.Max(1, (int)(shot.PixelWidth * scale));
            int height = Math.Max(1, (int)(shot.PixelHeight * scale));
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Strokes are drawn under the same scale transform as the shot, so their
                // coordinates stay in the shot's pixel space.
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.DrawImage(shot, new Rect(0, 0, shot.PixelWidth, shot.PixelHeight));
                strokes?.Draw(dc);
                dc.Pop();
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return new XlsxPicture { Bytes = ImageStore.EncodePng(bitmap), Width = width, Height = height };
        }

        /// <summary>
        /// Same fit-in-box scaling as ViewPicture but without markup; a null result means the bytes
        /// could not be loaded as an image.
        /// </summary>
        private static XlsxPicture ImagePicture(byte[] bytes, int maxWidth, int maxHeight)
        {
            BitmapSource image = LoadBitmap(bytes, 0);
            if (image == null) return null;
            double scale = Math.Min(1, Math.Min((double)maxWidth / image.PixelWidth, (double)maxHeight / image.PixelHeight));
            int width = Math.Max(1, (int)(image.PixelWidth * scale));
            int height = Math.Max(1, (int)(image.PixelHeight * scale));
            var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            return new XlsxPicture { Bytes = ImageStore.EncodePng(scaled), Width = width, Height = height };
        }

        /// <summary>
        /// Returns null both for a missing file and for one that cannot be read, so one bad
        /// attachment does not stop the export.
        /// </summary>
        private static byte[] ReadBytes(string path)
        {
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch { return null; }
        }

        private void WireUp()
        {
            // Focus changes anywhere in the window reach OnFocusIn and OnFocusOut, and this timer
            // ticks every 350 ms.
            focusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            focusTimer.Tick += OnFocusTimerTick;
            PreviewGotKeyboardFocus += OnFocusIn;
            PreviewLostKeyboardFocus += OnFocusOut;
            rw.SelectionChanged += OnListSelectionChanged;
            rl.SelectionChanged += OnGridSelectionChanged;
            Closing += OnPresenceClosed;   // while open: after Closed, RestoreBounds is empty
        }

        /// <summary>
        /// Leaves presence in the old root before anything else, then drops the old watcher and
        /// clears the list of others. With no store it only clears the presence display. If the
        /// watcher cannot be created, the failure is logged and presence is still written and read,
        /// but file changes are no longer noticed.
        /// </summary>
        private void StartWatching(string oldRoot)
        {
            if (oldRoot != null) TeamPresence.Leave(oldRoot);
            // False is passed because store already points at the new root by this point; leaving
            // store.Root here would remove this user from the new folder.
            StopWatching(false);
            others = new List<PresenceInfo>();
            if (store == null)
            {
                UpdatePresenceUi();
                return;
            }
            try
            {
                Directory.CreateDirectory(store.Root);
                // Watches the whole tree for name, size and write changes, with a 64 KB buffer to
                // lower the risk of overflow when many files change at once.
                folderWatcher = new FileSystemWatcher(store.Root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536
                };
                folderWatcher.Changed += OnFolderChanged;
                folderWatcher.Created += OnFolderChanged;
                folderWatcher.Deleted += OnFolderChanged;
                folderWatcher.Renamed += OnFolderChanged;
                folderWatcher.Error += OnWatcherError;
                folderWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                RevitBoard.Ui.Log.Write("folder watch not available: " + ex.Message);
                folderWatcher = null;
            }
            WritePresence(true);
            SyncPresence();
        }

        private void StopWatching(bool leave)
        {
            if (folderWatcher != null)
            {
                // Events are disabled before disposing, and any failure during teardown is
                // ignored.
                try { folderWatcher.EnableRaisingEvents = false; folderWatcher.Dispose(); } catch { }
                folderWatcher = null;
            }
            if (leave && store != null) TeamPresence.Leave(store.Root);
        }

        /// <summary>
        /// Runs on a watcher thread, so all UI work is sent to the dispatcher. Temporary, lock and
        /// history.log files are ignored so that normal writes do not cause rescans.
        /// </summary>
        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            string path = e.FullPath ?? "";
            if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".lock", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith("history.log", StringComparison.OrdinalIgnoreCase)) return;
            // A path containing a \.presence\ folder segment is a presence file and only needs a
            // presence resync, not a full rescan.
            bool presence = path.IndexOf("\\.presence\\", StringComparison.OrdinalIgnoreCase) >= 0;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (presence) SyncPresence();
                else { rescanTimer.Stop(); rescanTimer.Start(); }
            }));
        }

        /// <summary>
        /// Does nothing without a store or while closing. The focus is the selected grid row in
        /// table mode and the open entry otherwise. Unless forced, nothing is written when focus
        /// and editing state are unchanged since the last write.
        /// </summary>
        private void WritePresence(bool force)
        {
            if (store == null || closing) return;

            string focus = TableVisible ? (rl.SelectedItem as RowVm)?.Id : openEntry?.Id;
            bool editing = IsEditing();
            if (!force && focus == presenceRow && editing == presenceEditing) return;
            presenceRow = focus;
            presenceEditing = editing;
            TeamPresence.Write(store.Root, settings.EffectiveDisplayName, focus, editing);
        }

        /// <summary>
        /// In table mode this user is editing during a cell edit, or when keyboard focus is inside
        /// the grid on a TextBox or inside a ComboBox or DatePicker. Otherwise &amp;&amp; binds
        /// tighter than ||, so sv counts only when it has focus and is not empty.
        /// </summary>
        private bool IsEditing()
        {
            if (TableVisible)
            {
                if (cellEditing) return true;
                DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
                return focused is DependencyObject && DependencyIn(focused, rl) &&
                    (focused is TextBox || HasAncestor<ComboBox>(focused) || HasAncestor<DatePicker>(focused));
            }
            return sc.IsKeyboardFocusWithin || sr.IsKeyboardFocusWithin ||
                sv.IsKeyboardFocusWithin && sv.Text.Length > 0 || column != "View";
        }

        /// <summary>
        /// Walks up the visual parents and falls back to the logical parent for nodes outside the
        /// visual tree; it stops when neither parent exists.
        /// </summary>
        private static bool DependencyIn(DependencyObject node, DependencyObject area)
        {
            while (node != null)
            {
                if (node == area) return true;
                node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        /// <summary>
        /// Same upward walk as DependencyIn, but matches on type instead of a specific element.
        /// </summary>
        private static bool HasAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T) return true;
                node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        private void SyncPresence()
        {
            if (store == null) return;
            others = TeamPresence.Others(store.Root);
            UpdatePresenceUi();
        }

        private void UpdatePresenceUi()
        {
            // The tooltip gets one line per person, such as "name is on " + KindWord + " #007 and
            // editing it", or just the name when that person has no row in focus.
            rd.Text = others.Count == 0 ? "" : "Also open: " + string.Join(", ", others.Select(x => x.Name));
            rd.ToolTip = others.Count == 0 ? null : string.Join("\n", others.Select(x =>
                (x.Row == null ? x.Name : x.Name + " is on " + KindWord + " " + RowLabel(x.Row)) +
                (x.Editing ? " and editing it" : "")));
            // Each row learns who is on it, and the open entry's header adds those names after a
            // dot separator.
            foreach (RowVm row in rows) row.SetEditingBy(PresentOn(row.Id));
            if (openEntry != null) sd.Text = PresentOn(openEntry.Id) is string names ? $"{RowLabel(openEntry)}   ·   {names}" : RowLabel(openEntry);
        }

        /// <summary>
        /// A positive number is padded to three digits (7 becomes "#007"); otherwise the quoted
        /// name is used, and an id that is not found gives "a row".
        /// </summary>
        private string RowLabel(string id)
        {
            ViewpointEntry row = store?.Get(id);
            if (row == null) return "a row";
            return row.Data.Number > 0 ? $"#{row.Data.Number:000}" : "\"" + row.Data.Name + "\"";
        }

        /// <summary>
        /// Null when nobody else is on the row, otherwise their names separated by commas.
        /// </summary>
        private string PresentOn(string id)
        {
            List<PresenceInfo> here = others.Where(x => x.Row == id).ToList();
            return here.Count == 0 ? null : string.Join(", ", here.Select(x => x.Name));
        }

        /// <summary>
        /// The host and model are updated even when the window already exists; an existing window
        /// is restored from minimized and activated instead of making a second one. A new window is
        /// created as persistent, which makes it singleWindow, and is owned by the given handle
        /// when it is non-zero.
        /// </summary>
        public static ViewpointWindow ShowSingle(IntPtr owner, ModelContext context, IViewpointHost host)
        {
            revitHost = host;
            SetModelContext(context);
            if (singleWindow != null)
            {
                if (singleWindow.WindowState == WindowState.Minimized) singleWindow.WindowState = WindowState.Normal;
                singleWindow.Activate();
                return singleWindow;
            }

            var window = new ViewpointWindow(true);
            if (owner != IntPtr.Zero) new WindowInteropHelper(window).Owner = owner;
            window.Show();
            return window;
        }

        public static void SetModelContext(ModelContext context)
        {
            // Unchanged contexts are ignored; otherwise only an existing single window reloads for
            // the new model.
            if (ModelContext.Same(currentModel, context)) return;
            currentModel = context;
            singleWindow?.EnsureModeContext();
        }

        public static void ModelClosing(string key)
        {
            // Only the model currently shown is cleared, so closing some other document leaves the
            // window as it is.
            if (key != null && currentModel?.Key == key) SetModelContext(null);
        }

        /// <summary>
        /// Saves pending work first, then works out the root as the model folder plus "Viewpoints".
        /// Store, list, selection, watcher and mirror are rebuilt only when that root differs
        /// (compared ignoring case) or there is no store yet; otherwise only the header is updated.
        /// </summary>
        private void EnsureModeContext()
        {
            SaveCurrent();
            settings = BoardSettings.Load();
            string folder = ModelFolder;
            string root = folder == null ? null : Path.Combine(folder, "Viewpoints");
            if (store == null || !string.Equals(store.Root, root, StringComparison.OrdinalIgnoreCase))
            {
                string oldRoot = store?.Root;
                store = folder == null ? null : new ViewpointStore(folder);
                store?.Scan();
                // Comment counts are re-based for the new store so its existing comments are not
                // reported as new on the next refresh.
                knownComments = CountComments();
                openEntry = null;
                FillList();
                rw.SelectedIndex = rw.Items.Count > 0 ? 0 : -1;
                if (rw.Items.Count == 0) SetDetails(null, false);
                ApplyFilter();
                StartWatching(oldRoot);
                ConnectMirror();
            }
            UpdateHeader();
        }

        private void UpdateHeader()
        {
            ModelContext model = currentModel;
            qt.Text = model == null ? "No model" : model.Name;
            // Unread total is the sum of prefs.Unread over every entry; zero when there is no
            // store.
            int unread = store == null ? 0 : store.Entries.Sum(prefs.Unread);
            qs.Text = unread > 0 ? $"FastTracker  ({unread} new)" : "FastTracker";
            newIssueButton.IsEnabled = newRowButton.IsEnabled = store != null && revitHost != null;
            newIssueButton.ToolTip = revitHost == null ? "Saving a viewpoint needs Revit"
                : store == null ? "Open a saved model first"
                : "Save the active 3D view as a viewpoint: camera, section box and a picture of the view";

            string message = null;
            bool needsFolder = false;
            // Messages are tested in order: no model, unsaved model, no store (which also asks for
            // a folder), then an empty store.
            if (model == null)
                message = "Open a Revit model to see its viewpoints.";
            else if (model.IsUnsaved)
                message = "Save the model first: its viewpoints are kept in a folder next to it.";
            else if (store == null)
            {
                message = "\"" + model.Name + "\" " +
                    (model.NoFolderReason != null
                        ? model.NoFolderReason + " LorreNia cannot put its folder next to it."
                        : "is a cloud model: there is no project folder next to it.") +
                    " Choose a folder every team member can reach (the same one as for its boards).";
                needsFolder = true;
            }
            else if (store.Entries.Count == 0)
                message = "No issue yet. Open a 3D view in Revit and press  + New issue.\n\nSaved in\n" + store.Root;

            ru.Text = message ?? "";
            rt.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
            rv.Visibility = needsFolder ? Visibility.Visible : Visibility.Collapsed;
            // folderPromptShown makes this switch to the List tab happen only once per stretch
            // where a folder is needed, so the user can still go back to the table.
            if (needsFolder && !folderPromptShown && TableVisible) ShowTab("List");
            folderPromptShown = needsFolder;
        }

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            if (currentModel?.Key == null) return;
            string picked = RevitBoard.Ui.Dialogs.PickFolder(this, null);
            if (picked == null) return;
            // The folder is picked folder\<safe model name>.boards; it is saved in settings under
            // the model key and passed to BoardWindow.
            string folder = Path.Combine(picked, BoardLibrary.SafeName(currentModel.Name) + ".boards");
            settings = BoardSettings.Load();
            settings.Model(currentModel.Key, true).Folder = folder;
            settings.Save();
            BoardWindow.SharedFolderChosen(currentModel.Key, folder);
            // With store set to null, EnsureModeContext always takes its rebuild branch and opens
            // the store in the new folder.
            store = null;
            EnsureModeContext();
        }

        private void Refresh()
        {
            if (closing) return;
            // Without a store, only cloud models try EnsureModeContext again; otherwise there is
            // nothing to refresh.
            if (store == null)
            {
                if (currentModel?.IsCloud ?? false) EnsureModeContext();
                return;
            }
            if (mirror != null) PullMirror();
            // Presence is rewritten and read on every refresh, even when the scan finds no change.
            WritePresence(true);
            SyncPresence();
            bool changed = store.Scan();
            AfterScan(false, changed);
            if (!changed)
            {
                RefreshUnchanged();
                return;
            }
            Dictionary<string, int> before = knownComments;
            knownComments = CountComments();
            NotifyNew(before);
            FillList();
            if (openEntry != null)
            {
                ViewpointEntry fresh = store.Get(openEntry.Id);
                // An open entry that the scan no longer finds is announced and closed; otherwise
                // its details are reloaded from the fresh copy.
                if (fresh == null)
                {
                    Notify("\"" + openEntry.Data.Name + "\" was deleted by someone else.");
                    openEntry = null;
                    rw.SelectedIndex = -1;
                    SetDetails(null, false);
                    return;
                }
                SetDetails(fresh, true);
            }
        }

        private Dictionary<string, int> CountComments()
        {
            if (store != null) return store.Entries.ToDictionary(x => x.Id, x => x.Comments.Count);
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// An id missing from before is a new entry, and it is announced unless this user wrote it.
        /// For a known entry, comments past the old count are treated as new, so going from 3 to 5
        /// comments checks the last two, skips this user's own, and reports only the last one left.
        /// </summary>
        private void NotifyNew(Dictionary<string, int> before)
        {
            foreach (ViewpointEntry entry in store.Entries)
            {
                if (!before.TryGetValue(entry.Id, out int count))
                {
                    if (!ViewpointPrefs.IsMine(entry.Data.AuthorId))
                        Notify($"New viewpoint from {entry.Data.Author}: \"{entry.Data.Name}\"");
                }
                else
                {
                    List<Comment> added = entry.Comments.Skip(count).Where(c => !ViewpointPrefs.IsMine(c.AuthorId)).ToList();
                    if (added.Count > 0)
                        Notify($"New comment from {added.Last().Author} on \"{entry.Data.Name}\": {Shorten(added.Last().Text)}");
                }
            }
        }

        private static string Shorten(string text)
        {
            // Line breaks become spaces, and text longer than 80 characters is cut to 80 followed
            // by "...".
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 80 ? text : text.Substring(0, 80) + "...";
        }
    }
}
