/*
 * Holds the tracker window's state and the handlers that move viewpoints between the store, the
 * list with its details pane, the table grid and the Revit host. Changing the list selection first
 * saves the typed name and note, then shows the next entry. The table is rebuilt from the store's
 * entries that carry the shown table's id, and row objects are reused by id. Capture hides the
 * window and waits before it asks the host for the view. Presence is written when focus settles or
 * the tab changes, and a server mirror, when the model has one, restarts the rescan timer on each
 * remote change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RevitBoard.Storage;
using RevitBoard.Viewpoints.Sync;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    /// The rest of the Tracker (.2 and .4 hold the first half): its state, the list with the details
    /// pane, the table, capture and restore through the host, markup and comments, and the sync mirror.
    /// </summary>
    public partial class ViewpointWindow
    {
        // The one persistent window, the model it shows and the host that talks to Revit.
        private static ViewpointWindow singleWindow;
        /// <summary>
        /// Static, so shared by every instance of the window.
        /// </summary>
        private static ModelContext currentModel;
        private static IViewpointHost revitHost;
        // Markup colours, the folder rescan delay, and the Excel fill of each status.
        private static readonly (string, Color)[] markupColors =
        {
            ("Red", Color.FromRgb(0xE5, 0x39, 0x35)), ("Yellow", Color.FromRgb(0xFD, 0xD8, 0x35)),
            ("Blue", Color.FromRgb(0x1E, 0x88, 0xE5)), ("Green", Color.FromRgb(0x43, 0xA0, 0x47)),
        };
        private static readonly TimeSpan rescanDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Keyed by the same words as Columns.Statuses; the values are hex RGB with no leading '#'.
        /// </summary>
        private static readonly Dictionary<string, string> statusFills = new Dictionary<string, string>
        {
            ["Open"] = "FDE2E2", ["In progress"] = "FDF0D5", ["Resolved"] = "E3F6E8", ["Closed"] = "E6EEF8",
        };

        /// <summary>
        /// Only a persistent window saves its bounds on close, restores them in InitTable and saves
        /// prefs in MarkRead.
        /// </summary>
        private bool persistent;            // persistent (the ribbon's window)
        private ViewpointPrefs prefs;
        private BoardSettings settings;
        private ViewpointStore store;       // the model's viewpoints, null without a folder
        private ViewpointEntry openEntry;   // the one shown in the details pane
        private FileSystemWatcher folderWatcher;
        private DispatcherTimer focusTimer, rescanTimer, clockTimer; // focus settle, folder rescan, clock
        private string presenceRow;         // the row and editing flag last written as presence
        private bool presenceEditing;
        private bool cellEditing;           // a table cell is being edited
        private bool focusSettled;
        private bool closing;               // closing
        private bool folderPromptShown;     // the folder prompt is showing
        private ServerMirror mirror;
        private TableDef shownTable;        // the table shown
        private string defaultTableId = TableStore.DefaultId;
        /// <summary>
        /// Holds the store root joined with the table id; RebuildColumns skips its work while this
        /// still matches.
        /// </summary>
        private string columnsBuiltFor;     // the store and table the grid columns were built for
        /// <summary>
        /// True while FillList swaps the list's source, so the selection events this causes neither
        /// save nor change the details.
        /// </summary>
        private bool filling;

        private Button newIssueButton => SaveButton;
        private Button previousCameraButton => BackButton;
        private Button newRowButton => AddRowButton;

        /// <summary>The table's rows as shown.</summary>
        public IReadOnlyList<RowVm> Rows => rows;

        /// <summary>
        /// KindWord gives "row" while the table pane shows and "issue" otherwise.
        /// </summary>
        private bool TableVisible => TablePane.Visibility == Visibility.Visible;

        private string KindWord => TableVisible ? "row" : "issue";

        private sealed partial class EntryRowMatch
        {
            public ViewpointEntry entry;
        }

        // ---------- window life ----------

        private void OnRefreshTick(object sender, EventArgs e) => Refresh();

        /// <summary>A picture from its bytes, decoded to the given width (0: full size); null when it is not one.</summary>
        private static BitmapSource LoadBitmap(byte[] bytes, int width)
        {
            // Empty or missing bytes give null without any attempt to decode them.
            if (bytes == null || bytes.Length == 0) return null;
            // Bytes that do not decode as a picture give null instead of an exception.
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream is not needed
                // afterwards; Freeze makes the bitmap read-only and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so WPF keeps the picture's aspect ratio.
                if (width > 0) image.DecodePixelWidth = width;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        /// <summary>The focus has settled (the timer ran out once): where it is now is written as presence.</summary>
        private void FocusSettled(bool force)
        {
            // The timer is stopped so the presence is written once for each time the focus
            // settles.
            focusTimer.Stop();
            WritePresence(force);
        }

        private void OnFocusIn(object sender, KeyboardFocusChangedEventArgs e) => RestartFocusTimer();
        private void OnFocusOut(object sender, KeyboardFocusChangedEventArgs e) => RestartFocusTimer();

        private void OnPresenceClosed(object sender, EventArgs e)
        {
            closing = true;
            rescanTimer.Stop(); focusTimer.Stop();
            StopWatching(true);
            // The mirror is disposed and cleared so no sync runs for a closed window.
            mirror?.Dispose();
            mirror = null;
            // Only the persistent window keeps its place and size.
            if (!persistent) return;
            prefs.Maximized = WindowState == WindowState.Maximized;
            // RestoreBounds gives the normal-state bounds even when the window is maximized, so
            // the size and the Maximized flag are kept apart.
            prefs.Left = RestoreBounds.Left; prefs.Top = RestoreBounds.Top;
            prefs.Width = RestoreBounds.Width; prefs.Height = RestoreBounds.Height;
            prefs.Topmost = Topmost;
            prefs.Save();
        }

        private void ApplyTheme()
        {
            RevitBoard.Ui.Theme.Apply(this, RevitBoard.Ui.Theme.ToolIsDark());
        }

        /// <summary>
        /// Flips the tool-wide dark setting.
        /// </summary>
        private void Theme_Click(object sender, RoutedEventArgs e) =>
            RevitBoard.Ui.Theme.SetToolTheme(!RevitBoard.Ui.Theme.ToolIsDark());

        /// <summary>The window came forward: what it shows counts as read.</summary>
        private void MarkRead()
        {
            // SetDetails calls MarkRead only while this flag is set.
            windowActive = true;
            // Prefs are written only when MarkSeen reports a change, and only for the persistent
            // window.
            if (openEntry != null && prefs.MarkSeen(openEntry)) { if (persistent) prefs.Save(); UpdateHeader(); }
        }

        private void Notify(string message)
        {
            // A null message clears the line and is not logged.
            StatusLine.Text = message ?? "";
            if (message != null) RevitBoard.Ui.Log.Write("tracker: " + message);
        }

        // ---------- list and details ----------

        private void BindColumns()
        {
            rl.DataContext = rows;
            // cellEditing stays true from the start of a cell edit until that edit ends.
            rl.BeginningEdit += (_, _) => cellEditing = true;
            rl.CellEditEnding += (_, _) => cellEditing = false;
            // A reordered column is written to the table file at once.
            rl.ColumnReordered += (_, _) => SaveColumnOrder();
        }

        private void BuildStatusFilter()
        {
            // "All" and "Not done", then each status; index 0 shows everything.
            StatusFilter.ItemsSource = new[] { "All", "Not done" }.Concat(Columns.Statuses).ToList();
            StatusFilter.SelectedIndex = 0;
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            // Changes fired while the window is still being built are ignored.
            if (IsLoaded) ApplyFilter();
        }

        private bool Shows(ViewpointEntry e)
        {
            string status = StatusFilter.SelectedItem as string;
            // A viewpoint without a status counts as Open.
            string current = e.Data.Status ?? "Open";
            if (status == "Not done" && Columns.IsDone(current)) return false;
            // Example: the "Resolved" filter shows only rows whose status is exactly Resolved,
            // while "Not done" hides both Resolved and Closed rows.
            if (status != null && status != "All" && status != "Not done" && status != current) return false;
            string text = rn.Text?.Trim();
            // The search text comes from a throwaway RowVm built without a people list; the match
            // is a case-insensitive substring, and a blank search matches every entry.
            return string.IsNullOrEmpty(text) || new RowVm(this, e, e.Data.Number, null).SearchText.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void ApplyFilter()
        {
            // Pending grid edits are committed first, so re-filtering does not drop a value still
            // being typed.
            CommitGridEdits();
            // The same test filters the list and the table, so both panes show the same entries.
            CollectionViewSource.GetDefaultView(rw.ItemsSource ?? rw.Items).Filter = x => x is ViewpointEntry e && Shows(e);
            CollectionViewSource.GetDefaultView(rows).Filter = x => x is RowVm r && Shows(r.Entry);
        }

        private void FillList()
        {
            filling = true;
            // The open entry's id is kept so it can be selected again in the new source; store.Get
            // returns the object from the new list.
            string keep = openEntry?.Id;
            rw.ItemsSource = store == null ? new List<ViewpointEntry>() : store.Entries;
            if (keep != null) rw.SelectedItem = store?.Get(keep);
            filling = false;
            ApplyFilter();
            RefreshRows();
            UpdateHeader();
        }

        private void Rw_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection changes that FillList causes itself.
            if (filling) return;
            // Saves first, so the text typed goes to the entry it was typed for and not to the
            // next one.
            SaveCurrent();
            SetDetails(rw.SelectedItem as ViewpointEntry, false);
        }

        /// <summary>Shows one viewpoint in the details pane; keep leaves what is being typed alone.</summary>
        private void SetDetails(ViewpointEntry entry, bool keep)
        {
            openEntry = entry;
            // Go is enabled only when the entry has a camera and a host is connected.
            GoButton.IsEnabled = entry?.Data.Camera != null && revitHost != null;
            if (entry == null)
            {
                sd.Text = ""; sc.Text = ""; sr.Text = "";
                Shot.Source = null; sm.Strokes = new StrokeCollection();
                CommentList.ItemsSource = null;
                return;
            }
            sd.Text = RowLabel(entry);
            // With keep set, a field that has the keyboard focus is left alone, so a refresh does
            // not overwrite text being typed.
            if (!keep || !sc.IsKeyboardFocusWithin) sc.Text = entry.Data.Name ?? "";
            if (!keep || !sr.IsKeyboardFocusWithin) sr.Text = entry.Data.Note ?? "";
            BitmapSource shot = LoadBitmap(store.ReadShot(entry), 0);
            Shot.Source = shot;
            // With no picture, NaN leaves the grid to size itself.
            ShotGrid.Width = shot?.PixelWidth ?? double.NaN;
            ShotGrid.Height = shot?.PixelHeight ?? double.NaN;
            StrokeCollection strokes = new StrokeCollection();
            byte[] markup = store.ReadMarkup(entry);
            // Unreadable markup bytes leave the picture with no strokes.
            if (markup != null) try { strokes = new StrokeCollection(new MemoryStream(markup)); } catch { }
            sm.Strokes = strokes;
            // The comment list shows a copy taken now.
            CommentList.ItemsSource = entry.Comments.ToList();
            if (windowActive) MarkRead();
        }

        private string RowLabel(ViewpointEntry e) =>
            e.Data.Number > 0 ? $"#{e.Data.Number:000}  {e.Data.Name}" : e.Data.Name;

        private bool DetailsChanged(ViewpointEntry e) =>
            sc.Text != (e.Data.Name ?? "") || sr.Text != (e.Data.Note ?? "");

        /// <summary>Writes the name and note typed in the details pane.</summary>
        private void SaveCurrent()
        {
            // Writes only when the name or note differs from what is stored.
            if (openEntry == null || store == null || !DetailsChanged(openEntry)) return;
            string name = sc.Text, note = sr.Text;
            // An empty note is stored as null, which DetailsChanged reads as "", so it does not
            // count as a change. A failed save is reported on the status line and not thrown.
            try { store.Update(openEntry, v => { v.Name = name; v.Note = note.Length == 0 ? null : note; }, settings.EffectiveDisplayName); }
            catch (Exception ex) { Notify("Not saved: " + ex.Message); }
        }

        private void Details_LostFocus(object sender, RoutedEventArgs e) => SaveCurrent();

        private void AfterScan(bool first, bool changed)
        {
            // The header is updated only on the first scan or after a change.
            if (first || changed) UpdateHeader();
        }

        private void RefreshUnchanged()
        {
            // Only the editing marks are refreshed from presence; the rows are not rebuilt.
            foreach (RowVm row in rows) row.SetEditingBy(PresentOn(row.Id));
            UpdateHeader();
        }

        private void Select(string id)
        {
            ViewpointEntry entry = store?.Get(id);
            if (entry == null) return;
            // Setting SelectedItem fires Rw_SelectionChanged, which saves the current entry and
            // shows this one.
            rw.SelectedItem = entry;
            rw.ScrollIntoView(entry);
        }

        private void AddComment_Click(object sender, RoutedEventArgs e)
        {
            string text = sv.Text.Trim();
            // Blank text, or no open entry, adds nothing.
            if (openEntry == null || text.Length == 0) return;
            store.AddComment(openEntry, text, settings.EffectiveDisplayName);
            sv.Text = "";
            // The count now seen for this entry is recorded, including the comment just added.
            knownComments[openEntry.Id] = openEntry.Comments.Count;
            // keep is true, so text being typed in the name or note survives the redraw.
            SetDetails(openEntry, true);
        }

        // ---------- markup ----------

        /// <summary>The markup colour buttons, and the "View" tool that only looks.</summary>
        private void BuildDetailsColors()
        {
            // SelectColumn compares each button's Tag with the chosen name to decide which one is
            // checked.
            var view = new ToggleButton { Content = "View", Margin = new Thickness(0, 0, 4, 0), Tag = "View" };
            view.Click += (_, _) => SelectColumn("View");
            MarkupBar.Children.Add(view);
            foreach (var (name, colour) in markupColors)
            {
                var b = new ToggleButton { Content = name, Tag = name, Margin = new Thickness(0, 0, 4, 0), Foreground = new SolidColorBrush(colour) };
                // The colour is set before SelectColumn, which builds the drawing attributes from
                // inkColor.
                b.Click += (_, _) => { inkColor = colour; SelectColumn(name); };
                MarkupBar.Children.Add(b);
            }
            var clear = new Button { Content = "Clear", Margin = new Thickness(8, 0, 0, 0) };
            // Clearing saves at once; an empty stroke collection is saved as null markup.
            clear.Click += (_, _) => { sm.Strokes.Clear(); SaveMarkup(); };
            MarkupBar.Children.Add(clear);
        }

        /// <summary>"View" looks; a colour name draws in that colour over the picture.</summary>
        private void SelectColumn(string name)
        {
            column = name;
            // "View" turns ink off; any other name draws.
            sm.EditingMode = name == "View" ? InkCanvasEditingMode.None : InkCanvasEditingMode.Ink;
            sm.DefaultDrawingAttributes = new DrawingAttributes { Color = inkColor, Width = 4, Height = 4, FitToCurve = true };
            // Works like radio buttons: only the button whose tag matches stays checked.
            foreach (var b in MarkupBar.Children.OfType<ToggleButton>()) b.IsChecked = (string)b.Tag == name;
        }

        private void SaveMarkup()
        {
            if (openEntry == null || store == null) return;
            // With no strokes the markup is saved as null.
            byte[] isf = null;
            if (sm.Strokes.Count > 0) using (var ms = new MemoryStream()) { sm.Strokes.Save(ms); isf = ms.ToArray(); }
            store.SaveMarkup(openEntry, isf, settings.EffectiveDisplayName);
            RefreshRows();
        }

        // ---------- tabs and table ----------

        public void ShowTab(string name)
        {
            bool table = name == "Table";
            // Going to the table saves the pending details and rebuilds the rows before the pane
            // shows.
            if (table) { SaveCurrent(); RefreshRows(); }
            TablePane.Visibility = table ? Visibility.Visible : Visibility.Collapsed;
            ListPane.Visibility = table ? Visibility.Collapsed : Visibility.Visible;
            ListTab.IsChecked = !table;
            TableTab.IsChecked = table;
            // Each tab change writes presence, forced.
            WritePresence(true);
        }

        private void ListTab_Click(object sender, RoutedEventArgs e) => ShowTab("List");
        private void TableTab_Click(object sender, RoutedEventArgs e) => ShowTab("Table");

        private void InitTable()
        {
            // With no table shown, RefreshRows falls back to defaultTableId.
            shownTable = null;
            ShowTab("List");
            // The window opens where it was left.
            if (!persistent || double.IsNaN(prefs.Left)) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = prefs.Left; Top = prefs.Top; Width = prefs.Width; Height = prefs.Height;
            Topmost = prefs.Topmost;
            if (prefs.Maximized) WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// A new TableStore over the store's root on each use; null without a store.
        /// </summary>
        private TableStore Tables => store == null ? null : new TableStore(store.Root);

        /// <summary>The rows of the table shown, numbered within it, people offered from the authors.</summary>
        private void RefreshRows()
        {
            if (store == null) { rows.Clear(); return; }
            // The table is read from disk on each refresh; an id that is not found falls back to
            // the built-in issues table.
            shownTable = Tables.Get(shownTable?.Id ?? defaultTableId) ?? TableStore.Default();
            RebuildColumns();
            // The people offered are the distinct, non-blank authors and assignees, sorted.
            var people = store.Entries.Select(e => e.Data.Author).Concat(store.Entries.Select(e => e.Data.AssignedTo))
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();
            // Entries with no TableId belong to the issues table; rows are ordered by number.
            var entries = store.Entries.Where(e => (e.Data.TableId ?? TableStore.DefaultId) == shownTable.Id).OrderBy(e => e.Data.Number).ToList();
            // Rows are reused by id; a reused row is refreshed only when its signature or number
            // has changed.
            var byId = rows.ToDictionary(r => r.Id);
            rows.Clear();
            foreach (ViewpointEntry e in entries)
            {
                RowVm row = byId.TryGetValue(e.Id, out RowVm old) ? old : null;
                if (row == null) row = new RowVm(this, e, e.Data.Number, people);
                else if (row.Sig != RowVm.SignatureOf(e) || row.Number != e.Data.Number) row.Refresh(e, e.Data.Number, people);
                row.SetEditingBy(PresentOn(row.Id));
                rows.Add(row);
            }
        }

        private void RebuildColumns()
        {
            // The grid columns are rebuilt only when the store root or the shown table id changes.
            if (shownTable == null || columnsBuiltFor == store?.Root + shownTable.Id) return;
            columnsBuiltFor = store?.Root + shownTable.Id;
            rl.Columns.Clear();
            foreach (ColumnDef def in shownTable.Columns.Where(c => c.Visible))
            {
                // Own columns are made from their definition and built-in ones by key; an unknown
                // key gives null and is skipped.
                DataGridColumn column = def.Own ? MakeColumn(def) : BuiltInColumn(def.Key);
                if (column == null) continue;
                // The header carries its ColumnDef so SaveColumnOrder can map displayed columns
                // back to definitions.
                column.Header = new HeaderTag { Column = def };
                // A stored width of 20 or less falls back to 120.
                column.Width = def.Width > 20 ? def.Width : 120;
                rl.Columns.Add(column);
            }
        }

        /// <summary>
        /// The second argument, where there is one, is the sort path. Keys not listed here,
        /// ElementType aside, give no column.
        /// </summary>
        private DataGridColumn BuiltInColumn(string key) => key switch
        {
            "No" => TemplateColumn("NoCell", "Number"),
            "View" => TemplateColumn("ViewCell", null),
            "Images" => TemplateColumn("ImagesCell", null),
            "Content" => TextColumn("Content", false, true, null),
            "Elements" => TemplateColumn("ElementsCell", "ElementsText"),
            "Note" => TextColumn("Note", false, true, null),
            "Status" => TemplateColumn("StatusCell", "StatusOrder"),
            "Priority" => TemplateColumn("PriorityCell", "PriorityOrder"),
            "Discipline" => TemplateColumn("DisciplineCell", "Discipline"),
            "Assignee" => TemplateColumn("AssigneeCell", "AssignedTo"),
            "Due" => TemplateColumn("DueCell", "DueDate"),
            "Location" => TextColumn("LocationText", false, true, null),
            "ElementType" => TextColumn("ElementType", true, true, null),
            "Author" => TextColumn("Author", true, false, null),
            "Created" => TextColumn("CreatedText", true, false, "CreatedUtc"),
            "Comments" => TextColumn("CommentsText", true, false, "CommentCount"),
            _ => null,
        };

        private DataGridTextColumn TextColumn(string path, bool readOnly, bool wrap, string sortPath)
        {
            var display = new Style(typeof(TextBlock));
            if (wrap) display.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            // Editable columns bind TwoWay and update the source when the cell loses focus;
            // read-only columns bind OneWay.
            return new DataGridTextColumn
            {
                Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                IsReadOnly = readOnly,
                SortMemberPath = sortPath ?? path,
                ElementStyle = display,
            };
        }

        private void CommitGridEdits()
        {
            // The cell is committed before the row, so its value is in place when the row edit
            // ends.
            rl.CommitEdit(DataGridEditingUnit.Cell, true);
            rl.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void SaveTable()
        {
            // Tables.Save raises TableStore.LocalSaved after writing.
            if (shownTable != null && store != null) Tables.Save(shownTable);
        }

        /// <summary>A column dragged to another place keeps it for everyone using the table.</summary>
        private void SaveColumnOrder()
        {
            if (shownTable == null) return;
            // Visible columns in their displayed order.
            var shown = rl.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.Header).OfType<HeaderTag>().Select(h => h.Column).ToList();
            // Columns not shown follow in their old order. Example: A, B hidden, C, with C dragged
            // before A, give C, A, B.
            shownTable.Columns = shown.Concat(shownTable.Columns.Where(c => !shown.Any(s => s.Key == c.Key))).ToList();
            SaveTable();
        }

        /// <summary>One change to a row's viewpoint, written by whoever is editing it.</summary>
        private void EditRow(RowVm row, Action<Viewpoint> change)
        {
            try
            {
                // The row is refreshed after the update without a people list; a failure goes to
                // the status line.
                store.Update(row.Entry, change, settings.EffectiveDisplayName);
                row.Refresh(row.Entry, row.Number, null);
            }
            catch (Exception ex) { Notify("Not saved: " + ex.Message); }
        }

        private void MoveToTable(ViewpointEntry entry, string tableId)
        {
            // The row takes the next number of the target table; the default table is stored as a
            // null TableId.
            int number = store.NextNumber(tableId);
            store.Update(entry, v => { v.TableId = tableId == TableStore.DefaultId ? null : tableId; v.Number = number; }, settings.EffectiveDisplayName);
        }

        private void AddPicture(RowVm row, byte[] picture)
        {
            store.AddImage(row.Entry, picture, settings.EffectiveDisplayName);
            row.Refresh(row.Entry, row.Number, null);
        }

        /// <summary>The picture on the clipboard as PNG, or null.</summary>
        private static byte[] ClipboardPicture()
        {
            // Any clipboard failure gives null.
            try { return Clipboard.ContainsImage() ? ImageStore.EncodePng(Clipboard.GetImage()) : null; }
            catch { return null; }
        }

        // ---------- capture and views ----------

        private void Save_Click(object sender, RoutedEventArgs e) => Capture(OnIssueCaptured);

        private void AddRow_Click(object sender, RoutedEventArgs e) => Capture(x =>
        {
            // A new row goes into the table shown (or the default one) and is not selected.
            ViewpointEntry entry = StoreRow(x, shownTable?.Id ?? defaultTableId, false);
            if (entry != null) Notify($"Row #{entry.Data.Number} added.");
        });

        /// <summary>Hides the window while the host takes the view, so the picture shows the model.</summary>
        private void Capture(Action<CaptureResult> done)
        {
            // Nothing happens without a host or a store.
            if (revitHost == null || store == null) return;
            SaveCurrent();
            // The window stays hidden for CaptureDelay and comes back in the host's callback,
            // whatever the outcome.
            Hide();
            var wait = new DispatcherTimer { Interval = CaptureDelay };
            wait.Tick += (_, _) =>
            {
                wait.Stop();
                revitHost.Capture(x =>
                {
                    Show();
                    // On an error, or a view that is not 3D, the message is shown and done is not
                    // called.
                    if (x.Error != null) { Notify(x.Error); return; }
                    if (x.NotA3DView) { Notify("Open a 3D view first: a viewpoint is taken from a 3D view."); return; }
                    done(x);
                });
            };
            wait.Start();
        }

        /// <summary>A new row of the table from what the host captured, with the selection it had.</summary>
        private ViewpointEntry StoreRow(CaptureResult captured, string tableId, bool select)
        {
            tableId ??= TableStore.DefaultId;
            // The name comes from the source view, or "Row"; the number is the table's next; a
            // missing selection gives an empty element list and no level or location.
            var vp = new Viewpoint
            {
                Name = captured.Camera?.SourceViewName ?? "Row",
                Author = settings.EffectiveDisplayName, AuthorId = ViewpointStore.MyId, CreatedUtc = DateTime.UtcNow,
                ModelName = captured.ModelName, Camera = captured.Camera, TableId = tableId == TableStore.DefaultId ? null : tableId,
                Number = store.NextNumber(tableId), Status = "Open",
                Elements = captured.Selection?.Elements ?? new List<ElementInfo>(),
                Level = captured.Selection?.Level, Location = captured.Selection?.Location,
            };
            // FillList reloads the list and the table rows so the new entry shows.
            ViewpointEntry entry = store.Create(vp, captured.Shot);
            FillList();
            if (select) Select(entry.Id);
            return entry;
        }

        private void Go_Click(object sender, RoutedEventArgs e)
        {
            if (openEntry != null) GoTo(openEntry);
        }

        private void ViewCell_Click(object sender, RoutedEventArgs e)
        {
            // The cell's Tag carries its row; only rows with a view can go to it.
            if ((sender as FrameworkElement)?.Tag is RowVm row && row.HasView) GoTo(row.Entry);
        }

        private void GoTo(ViewpointEntry entry)
        {
            if (revitHost == null || entry.Data.Camera == null) return;
            revitHost.Restore(entry.Data, err =>
            {
                // After a restore, Back follows whether the host can go back.
                previousCameraButton.IsEnabled = revitHost.CanGoBack;
                Notify(err ?? "View of \"" + entry.Data.Name + "\" shown in Revit.");
            });
        }

        private void Back_Click(object sender, RoutedEventArgs e) => revitHost?.Back(OnBackDone);

        // ---------- sync ----------

        /// <summary>The model's sync server, when one is set for it: the folder is mirrored with the team.</summary>
        private void ConnectMirror()
        {
            // Any old mirror is disposed first, so at most one runs.
            mirror?.Dispose();
            mirror = null;
            ViewpointPrefs.ModelSync link = prefs.ServerOf(currentModel?.Key);
            // Syncing needs a store and a link with both a server and a code.
            if (store == null || link == null || string.IsNullOrEmpty(link.Server) || string.IsNullOrEmpty(link.Code)) return;
            try
            {
                mirror = new ServerMirror(store, link.Server, link.Code, ViewpointStore.MyId, settings.EffectiveDisplayName);
                // Handled on the window's dispatcher; stopping and starting the timer makes a
                // burst of remote changes give one rescan after the last.
                mirror.RemoteChanged += () => Dispatcher.BeginInvoke(new Action(() => { rescanTimer.Stop(); rescanTimer.Start(); }));
            }
            catch (Exception ex) { Notify("Sync not started: " + ex.Message); }
        }

        private void PullMirror()
        {
            rd.ToolTip = mirror.Connected ? $"Synced with the team server ({mirror.Code}); {mirror.Waiting} change(s) waiting."
                : "The team server is not reachable; changes are kept and sent later.";
        }
    }

    /// <summary>How the list names a viewpoint: its number and name, then who made it.</summary>
    public sealed class EntryText : IValueConverter
    {
        /// <summary>
        /// Example: number 12 and name "Duct" give "#012  Duct", then the author on a second line;
        /// any other value gives "".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is ViewpointEntry e ? (e.Data.Number > 0 ? $"#{e.Data.Number:000}  " : "") + e.Data.Name + "\n" + e.Data.Author : "";

        /// <summary>
        /// One-way only: the list never converts text back into an entry.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
