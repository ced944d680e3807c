/*
 * Connects the window's UI events (selection changes, timers, the folder watcher, ink strokes,
 * window lifecycle and capture or back results) to the window's presence, save, header and notice
 * methods. The nested RowVm wraps one ViewpointEntry for the table. Its getters read the entry's
 * Viewpoint data. Its setters skip unchanged values and hand every real change to the window's
 * EditRow. Refresh repoints a row at a newly read entry, and the signature built by SignatureOf
 * records what that entry looked like on disk. The two converters map the text stored in custom
 * cells to a checkbox value and to a date value, and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace RevitBoard.Viewpoints
{
    public partial class ViewpointWindow : Window
    {
        /// <summary>
        /// The list and the grid both end in the same WritePresence(false) call, so a change of
        /// selection in either view is handled the same way.
        /// </summary>
        private void OnListSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            WritePresence(false);
        }

        private void OnGridSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            WritePresence(false);
        }

        /// <summary>
        /// This tick ends the wait that RestartFocusTimer starts: that method clears focusSettled
        /// and restarts the timer, and the tick sets the settled state again before presence is
        /// synced.
        /// </summary>
        private void OnFocusTimerTick(object sender, EventArgs e)
        {
            FocusSettled(true);
            SyncPresence();
        }

        /// <summary>
        /// RenamedEventArgs derives from FileSystemEventArgs, so a rename can be passed straight on
        /// and treated as an ordinary folder change.
        /// </summary>
        private void OnFolderRenamed(object sender, System.IO.RenamedEventArgs e)
        {
            OnFolderChanged(sender, e);
        }

        /// <summary>
        /// FileSystemWatcher events can arrive off the UI thread, so the restart is queued on the
        /// window's dispatcher instead of touching the timer here.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            Dispatcher.BeginInvoke(new System.Action(RestartFocusTimer));
        }

        /// <summary>
        /// Stop followed by Start makes the interval count from now, so repeated calls keep pushing
        /// the tick back; focusSettled stays false until OnFocusTimerTick runs.
        /// </summary>
        private void RestartFocusTimer()
        {
            focusSettled = false;
            focusTimer.Stop();
            focusTimer.Start();
        }

        /// <summary>Says who a teammate is and which row they are on, if any.</summary>
        private string DescribePresence(PresenceInfo presence)
        {
            // A null Row yields just the name; otherwise the name is followed by " is editing " or
            // " is looking at ", chosen by Editing, and then by RowLabel of that row.
            return presence.Name + (presence.Row == null ? ""
                : (presence.Editing ? " is editing " : " is looking at ") + RowLabel(presence.Row));
        }

        /// <summary>
        /// Collecting a stroke and erasing one both save the markup, so the stored markup follows
        /// each ink change.
        /// </summary>
        private void OnStrokeCollected(object sender, System.Windows.Controls.InkCanvasStrokeCollectedEventArgs e)
        {
            SaveMarkup();
        }

        private void OnStrokeErased(object sender, RoutedEventArgs e)
        {
            SaveMarkup();
        }

        private void OnWindowClosing(object sender, EventArgs e)
        {
            // The open entry is saved on close only when DetailsChanged reports a difference, so
            // closing an unedited entry writes nothing.
            if (openEntry != null && DetailsChanged(openEntry))
            {
                SaveCurrent();
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Theme.ToolThemeChanged is a static event, and a static event holds a reference to
            // each subscriber, so unsubscribing here keeps the closed window from staying
            // reachable.
            RevitBoard.Ui.Theme.ToolThemeChanged -= ApplyTheme;
            // The field is cleared only when it still points at this window, so a different window
            // stored there is left alone.
            if (object.ReferenceEquals(singleWindow, this))
            {
                singleWindow = null;
            }
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            MarkRead();
        }

        private void OnClockTick(object sender, EventArgs e)
        {
            // The timer stops itself on its first tick, so each Start gives exactly one header
            // update.
            clockTimer.Stop();
            UpdateHeader();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Mode context is set up before anything else on load; the rescan timer and the saved
            // start tab apply only to a persistent window.
            EnsureModeContext();
            if (persistent)
            {
                rescanTimer.Start();
            }

            // Settings are loaded fresh here, and only a StartTab of exactly "Table" switches
            // tabs; any other value leaves the default tab showing.
            if (persistent && RevitBoard.Storage.LorreNiaSettings.Load().StartTab == "Table")
            {
                ShowTab("Table");
            }
        }

        private void OnIssueCaptured(CaptureResult result)
        {
            // The row goes into the table currently shown, or into defaultTableId when no table is
            // shown; the log line tolerates a missing camera and records a shot size of 0 when
            // there is no shot.
            ViewpointEntry e = StoreRow(result, shownTable?.Id ?? defaultTableId, true);
            RevitBoard.Ui.Log.Write($"viewpoint saved {e.Id} \"{e.Data.Name}\" view=\"{result.Camera?.SourceViewName}\" persp={result.Camera?.IsPerspective} shot={result.Shot?.Length ?? 0} bytes");
            Notify("View saved as an issue of this tracker.");
        }

        private void OnBackDone(string error)
        {
            // A null error means the camera was put back; the button is re-enabled from CanGoBack
            // either way, and the notice shows either the error text or the success message.
            previousCameraButton.IsEnabled = revitHost.CanGoBack;
            Notify(error ?? "Previous camera put back.");
            if (error != null)
            {
                RevitBoard.Ui.Log.Write("back not done: " + error);
            }
        }

        /// <summary>A column as the picker shows it.</summary>
        private sealed class HeaderTag
        {
            public ColumnDef Column;

            /// <summary>
            /// ToString supplies the text a control shows for a plain object, so the picker lists
            /// the column's title while each item still carries its ColumnDef.
            /// </summary>
            public override string ToString()
            {
                return Column.Title;
            }
        }

        /// <summary>
        /// "true" and a checked box are the same thing; null stands for "not set",
        /// which clears the cell back to being empty.
        /// </summary>
        private sealed class CheckTextConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The match is exact and case-sensitive: null, "false", "True" or any other text
                // shows an unchecked box.
                return (value as string) == "true";
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Unchecking stores null rather than "false", so a stored check cell only ever
                // holds "true" or nothing.
                return value is bool && (bool)value ? "true" : (object)null;
            }
        }

        /// <summary>"yyyy-MM-dd" both ways, in the invariant culture.</summary>
        private sealed class DateTextConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                DateTime date;
                // Null or any text not in exactly that four-digit-year, month, day shape gives a
                // null date, so the picker shows an empty value instead of failing.
                return DateTime.TryParseExact(value as string, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out date) ? (DateTime?)date : null;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Anything that is not a DateTime, such as a cleared picker, converts back to null
                // and so empties the cell.
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture) : null;
            }
        }

        /// <summary>A viewpoint's own picture, for the row's own grid.</summary>
        public sealed class RowImage
        {
            private string _name;
            private string _path;
            private BitmapSource _source;

            /// <summary>The picture's file name.</summary>
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string Path
            {
                get { return _path; }
                set { _path = value; }
            }

            /// <summary>
            /// ImageThumbs leaves out any RowImage whose Source is null.
            /// </summary>
            public BitmapSource Source
            {
                get { return _source; }
                set { _source = value; }
            }
        }

        /// <summary>
        /// A table row: the viewpoint entry behind it, its number among the rows,
        /// and the teammate list the assignee cell offers.
        /// </summary>
        public sealed class RowVm : INotifyPropertyChanged
        {
            /// <summary>
            /// The owning window gives the row its edits (EditRow), its view pictures (ViewPicture)
            /// and its unread counts (prefs).
            /// </summary>
            private readonly ViewpointWindow _window;
            private List<string> _people;
            private ViewpointEntry _entry;
            private string _sig;
            private bool _checked;
            private int _number;
            private string _editingBy;
            private BitmapSource _thumb;
            private List<RowImage> _imageThumbs;

            /// <summary>
            /// Construction and later refreshes share one path, so a new row and a refreshed row
            /// start from the same state.
            /// </summary>
            public RowVm(ViewpointWindow window, ViewpointEntry entry, int number,
                         List<string> people)
            {
                _window = window;
                Refresh(entry, number, people);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public ViewpointEntry Entry
            {
                get { return _entry; }
                private set { _entry = value; }
            }

            private Viewpoint Data
            {
                get { return Entry.Data; }
            }

            /// <summary>
            /// Repoints the row at a freshly read entry, drops the cached pictures and,
            /// when given, replaces the teammate list.
            /// </summary>
            public void Refresh(ViewpointEntry e, int number, List<string> people)
            {
                Entry = e;
                Number = number;
                Sig = SignatureOf(e);
                // A null people list keeps the teammate list the row already has, so callers can
                // refresh an entry without resupplying names.
                if (people != null)
                {
                    _people = people;
                }
                // Clearing the cached pictures makes the next read of Thumb or ImageThumbs decode
                // them again from the new entry.
                _thumb = null;
                _imageThumbs = null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));   // everything may have changed
            }

            private void Edit(System.Action<Viewpoint> change)
            {
                // The row never writes its Viewpoint itself; each setter passes its change as a
                // delegate, together with the row, to the window's EditRow.
                _window.EditRow(this, change);
            }

            internal string Sig
            {
                get { return _sig; }
                private set { _sig = value; }
            }

            /// <summary>
            /// Everything a stored entry renders, in one string: its own stamp and the
            /// write times of its shot and markup files.
            /// </summary>
            internal static string SignatureOf(ViewpointEntry entry)
            {
                // The stamp ticks, the comment signature and the write ticks of the shot and
                // markup files are joined with "|". Comparing a stored Sig with a fresh
                // SignatureOf therefore shows whether any of the four has moved. A missing file
                // contributes 0.
                return entry.Stamp.Ticks + "|" + entry.CommentSig + "|" + WriteTicks(entry.ShotPath) + "|" + WriteTicks(entry.MarkupPath);
            }

            private static long WriteTicks(string path)
            {
                try
                {
                    // File.Exists is false for a null path, and any exception from reading the
                    // write time also yields 0, the same as a missing file.
                    return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
                }
                catch
                {
                    return 0;
                }
            }

            public string Id
            {
                get { return Entry.Id; }
            }

            public bool HasMarkup
            {
                // This is read from disk on each access and is not cached by Refresh.
                get { return File.Exists(Entry.MarkupPath); }
            }

            public bool Checked
            {
                get { return _checked; }
                private set { _checked = value; }
            }

            public void SetChecked(bool on)
            {
                // Checked has a private setter, so SetChecked is the only way to change it, and it
                // raises PropertyChanged only on a real change.
                if (Checked == on)
                {
                    return;
                }

                Checked = on;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Checked"));
            }

            public int Number
            {
                get { return _number; }
                private set { _number = value; }
            }

            /// <summary>Name of the teammate editing this row, if any.</summary>
            public string EditingBy
            {
                get { return _editingBy; }
                private set { _editingBy = value; }
            }

            public Visibility EditingVisibility
            {
                get { return EditingBy == null ? Visibility.Collapsed : Visibility.Visible; }
            }

            internal void SetEditingBy(string name)
            {
                // Setting the same name again raises nothing; otherwise EditingVisibility is also
                // announced because it is derived from EditingBy.
                if (name == EditingBy)
                {
                    return;
                }

                EditingBy = name;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EditingBy"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EditingVisibility"));
            }

            public string NumberText
            {
                // The number is padded to three digits: 7 gives "007", while 1234 stays "1234".
                get { return Number.ToString("000"); }
            }

            /// <summary>The picture shown in the table's own View column: the same shot, small.</summary>
            public BitmapSource Thumb
            {
                get
                {
                    // The picture is built lazily at 192 by 120. When there is no view or no
                    // picture, _thumb stays null, so every later read tries again.
                    if (_thumb == null)
                    {
                        XlsxPicture picture = HasView ? _window.ViewPicture(Entry, 192, 120) : null;
                        _thumb = picture == null ? null : ViewpointWindow.LoadBitmap(picture.Bytes, 0);
                    }

                    return _thumb;
                }
            }

            public bool HasView
            {
                // A row has a view only when the data has a camera and the shot file also exists
                // on disk.
                get { return Data.Camera != null && File.Exists(Entry.ShotPath); }
            }

            public Visibility NoViewVisibility
            {
                get { return HasView ? Visibility.Collapsed : Visibility.Visible; }
            }

            public string CaptureText
            {
                get { return Data.Camera == null ? "Take view" : "Update"; }
            }

            /// <summary>
            /// Each picture with its preview decoded, kept until the row is refreshed.
            /// </summary>
            public List<RowImage> ImageThumbs
            {
                get
                {
                    // The list is built once and kept, even when it is empty, until Refresh sets
                    // it back to null. Pictures whose preview did not decode are dropped.
                    return _imageThumbs ?? (_imageThumbs = Data.Images.Select(LoadImage)
                        .Where(x => x.Source != null).ToList());
                }
            }

            public string Content
            {
                get { return Data.Content; }
                set
                {
                    string v = value;
                    // Only a value that differs from the stored one reaches Edit, so rebinding the
                    // same text causes no write.
                    if (v != Data.Content)
                    {
                        Edit(x => x.Content = v);
                    }
                }
            }

            public string Note
            {
                get { return Data.Note; }
                set
                {
                    string v = value;
                    if (v != Data.Note)
                    {
                        Edit(x => x.Note = v);
                    }
                }
            }

            public string Status
            {
                // A stored null status reads as "Open". The setter ignores null, so a status can
                // be changed but not cleared. Setting "Open" on a null status counts as no change,
                // because the comparison uses this defaulted value.
                get { return Data.Status ?? "Open"; }
                set
                {
                    string v = value;
                    if (v != null && v != Status)
                    {
                        Edit(x => x.Status = v);
                    }
                }
            }

            public string Priority
            {
                get { return Data.Priority; }
                set
                {
                    string v = value;
                    if (v != Data.Priority)
                    {
                        Edit(x => x.Priority = v);
                    }
                }
            }

            public string Discipline
            {
                get { return Data.Discipline; }
                set
                {
                    string v = value;
                    // Null and empty compare as equal, so clearing an already empty cell does
                    // nothing. The comparison uses the untrimmed text, so typing "MEP " over "MEP"
                    // still edits, and Clean then stores "MEP".
                    if ((v ?? "") != (Data.Discipline ?? ""))
                    {
                        Edit(x => x.Discipline = Clean(v));
                    }
                }
            }

            public string AssignedTo
            {
                get { return Data.AssignedTo; }
                set
                {
                    string v = value;
                    if ((v ?? "") != (Data.AssignedTo ?? ""))
                    {
                        Edit(x => x.AssignedTo = Clean(v));
                    }
                }
            }

            public DateTime? DueDate
            {
                get { return Data.DueDate; }
                set
                {
                    // Only the date parts are compared, and the time is stripped before storing,
                    // so changing the time of day alone never edits.
                    if (value?.Date != Data.DueDate?.Date)
                    {
                        Edit(x => x.DueDate = value?.Date);
                    }
                }
            }

            /// <summary>Level and location joined, leaving out whichever of the two is empty.</summary>
            public string LocationText
            {
                get
                {
                    // With Level "L2" and Location "Grid A" this gives "L2  ·  Grid A"; if one of
                    // them is blank or whitespace, only the other is shown.
                    return string.Join("  ·  ", new[] { Data.Level, Data.Location }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                set
                {
                    string v = value;
                    if ((v ?? "") != LocationText)
                    {
                        // An edited location replaces both fields: Level is cleared and the whole
                        // typed text, trimmed, becomes Location, so a joined "L2  ·  Grid A" is
                        // stored afterwards as one location.
                        Edit(x =>
                        {
                            x.Level = null;
                            x.Location = Clean(v);
                        });
                    }
                }
            }

            public List<ElementInfo> ElementList
            {
                get { return Data.Elements; }
            }

            public bool HasElements
            {
                get { return Data.Elements.Count > 0; }
            }

            public string ElementsText
            {
                get { return string.Join(", ", Data.Elements.Select(x => x.Id)); }
            }

            /// <summary>"Walls / Basic Wall / Generic - 200mm (+2 more)": a one-cell look at what the selection was.</summary>
            public string ElementType
            {
                get
                {
                    ElementInfo first = Data.Elements.FirstOrDefault();
                    if (first == null)
                    {
                        return null;
                    }

                    string name = string.Join(" / ", new[] { first.Category, first.Family, first.Type }
                        .Where(x => !string.IsNullOrEmpty(x)));
                    // Distinct category|family|type triples are counted, including the first
                    // element's own triple, and one is subtracted. Elements sharing the first's
                    // type add nothing. Three elements of two different types give "(+1 more)".
                    int more = Data.Elements.Select(x => x.Category + "|" + x.Family + "|" + x.Type)
                        .Distinct().Count() - 1;

                    return more > 0 ? name + $"  (+{more} more)" : name;
                }
            }

            public string Author
            {
                get { return Data.Author; }
            }

            public DateTime CreatedUtc
            {
                get { return Data.CreatedUtc; }
            }

            /// <summary>Local time, to the minute.</summary>
            public string CreatedText
            {
                get { return Data.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"); }
            }

            public int CommentCount
            {
                get { return Entry.Comments.Count; }
            }

            public string CommentsText
            {
                get
                {
                    // With three comments and one unread this gives "3  (1 new)"; with no comments
                    // it is empty, whatever the unread count says.
                    int unread = _window.prefs.Unread(Entry);
                    return (CommentCount == 0 ? "" : "" + CommentCount)
                        + (unread > 0 && CommentCount > 0 ? "  (" + unread + " new)" : "");
                }
            }

            /// <summary>The tool's own lists, as the cells offer them.</summary>
            public string[] Statuses
            {
                get { return Columns.Statuses; }
            }
            public string[] Priorities
            {
                get { return Columns.Priorities; }
            }
            public string[] Disciplines
            {
                get { return Columns.Disciplines; }
            }

            /// <summary>The teammate names the assignee cell offers.</summary>
            public List<string> People
            {
                get { return _people; }
            }

            public int StatusOrder
            {
                // A status outside Columns.Statuses gives -1.
                get { return Array.IndexOf(Columns.Statuses, Status); }
            }

            public int PriorityOrder
            {
                // A missing priority gives 9, while a non-null priority outside Columns.Priorities
                // gives -1.
                get { return Data.Priority == null ? 9 : Array.IndexOf(Columns.Priorities, Data.Priority); }
            }

            public bool IsOverdue
            {
                get
                {
                    // The comparison is strictly before today, so a row due today is not overdue,
                    // and a status that Columns.IsDone accepts is never overdue.
                    return Data.DueDate.HasValue && Data.DueDate.Value.Date < DateTime.Today
                        && !Columns.IsDone(Status);
                }
            }

            // Each known status has its own colour; any other is grey.
            public System.Windows.Media.Brush StatusBrush
            {
                get
                {
                    // The comparison uses Status, which defaults to "Open", so a row with no
                    // stored status gets the Open colour.
                    return Tint(Status == "Open" ? "#C0392B" : Status == "In progress" ? "#B7791F"
                        : Status == "Resolved" ? "#2E7D32" : "#5F6670");
                }
            }

            public System.Windows.Media.Brush PriorityBrush
            {
                // Only "High" is tinted; every other priority, and none, gets a null brush.
                get { return Data.Priority == "High" ? Tint("#C0392B") : null; }
            }

            public System.Windows.Media.Brush DueBrush
            {
                get { return IsOverdue ? Tint("#C0392B") : null; }
            }

            /// <summary>A translucent, frozen brush of the given colour.</summary>
            private static System.Windows.Media.Brush Tint(string color)
            {
                // A new brush is made on each call. Freezing makes it immutable, which WPF
                // requires before a brush can be shared across threads.
                System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
                brush.Opacity = 0.45;
                brush.Freeze();
                return brush;
            }

            /// <summary>Trimmed, or null for a blank value: clearing the cell means none.</summary>
            private static string Clean(string text)
            {
                // Whitespace-only text becomes null, and other text loses its leading and trailing
                // spaces.
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }

            /// <summary>One of this tracker's own columns, by key.</summary>
            public string this[string key]
            {
                get { return Data.GetCustom(key); }
                set
                {
                    string v = value;
                    // As with Discipline, null and empty compare as equal and the stored value
                    // goes through Clean, so a custom cell is either trimmed text or null.
                    if ((v ?? "") != (Data.GetCustom(key) ?? ""))
                    {
                        Edit(x => x.SetCustom(key, Clean(v)));
                    }
                }
            }

            /// <summary>
            /// Everything the text filter should match: the row's values and every
            /// comment on it.
            /// </summary>
            public string SearchText
            {
                get
                {
                    // Null values are dropped and the rest are joined by newlines. Custom column
                    // values and the text of every comment are included, so the filter matches on
                    // them too.
                    return string.Join("\n", new[] { NumberText, Data.Name, Data.Content, Data.Note,
                            Status, Data.Priority, Data.Discipline, Data.AssignedTo, LocationText, ElementsText,
                            ElementType, Data.Author }
                        .Concat(Data.Custom.Select(x => x.Value))
                        .Concat(Entry.Comments.Select(x => x.Text))
                        .Where(x => x != null));
                }
            }

            /// <summary>What the Excel export puts in a column's cell for this row.</summary>
            public string ExportText(ColumnDef c)
            {
                // Own columns are read through the indexer. A "Check" column exports "✓" only for
                // the exact text "true" and null otherwise. Built-in columns are chosen by key,
                // and an unknown key exports null.
                if (c.Own)
                {
                    return c.Kind == "Check" ? (this[c.Key] == "true" ? "✓" : null) : this[c.Key];
                }

                switch (c.Key)
                {
                    case "No": return NumberText;
                    case "View": return HasView ? Data.Name : "(no view)";
                    case "Images": return Data.Images.Count == 0 ? null : $"{Data.Images.Count} picture(s)";
                    case "Content": return Data.Content;
                    case "Elements": return string.Join("\n", Data.Elements.Select(x => x.Id));
                    case "Note": return Data.Note;
                    case "Status": return Status;
                    case "Priority": return Data.Priority;
                    case "Discipline": return Data.Discipline;
                    case "Assignee": return Data.AssignedTo;
                    case "Due": return Data.DueDate?.ToString("yyyy-MM-dd");
                    case "Location": return LocationText;
                    // Unlike the ElementType property, which shows the first type plus a count,
                    // the export lists every distinct type, one per line.
                    case "ElementType": return string.Join("\n", Data.Elements
                        .Select(x => string.Join(" / ", new[] { x.Category, x.Family, x.Type }
                            .Where(y => !string.IsNullOrEmpty(y)))).Distinct());
                    case "Author": return Data.Author;
                    case "Created": return CreatedText;
                    // Each comment becomes one line of author, local day/month and time, and text.
                    case "Comments": return string.Join("\n", Entry.Comments
                        .Select(x => $"{x.Author} ({x.TimeUtc.ToLocalTime():dd/MM HH:mm}): {x.Text}"));
                    default: return null;
                }
            }

            /// <summary>Creates a <see cref="RowImage" /> from a file name and decodes a fixed-size preview.</summary>
            private RowImage LoadImage(string fileName)
            {
                // The path comes from ViewpointStore.ImagePath. The decoded Source may be null,
                // and ImageThumbs filters such pictures out.
                string path = ViewpointStore.ImagePath(Entry, fileName);
                return new RowImage { Name = fileName, Path = path, Source = ViewpointWindow.LoadBitmap(ViewpointWindow.ReadBytes(path), 220) };
            }
        }
    }
}
