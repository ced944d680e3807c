/*
 * Manages the viewpoint grid of one table for a WPF window hosted in Revit: it rebuilds the row
 * view models from the store, filters them, and turns grid edits, menu clicks and key presses into
 * store updates. Almost every change goes through _store with the effective display name, then
 * refreshes the affected RowVm, and failures are shown through Set instead of being thrown.
 * UpdateTable reconciles _rows with the store in place, so rows survive refreshes. It leaves the
 * selected row alone while a cell edit is open: Cell_BeginEdit sets _editing, and Cell_EndEdit
 * clears it later through EditDone. The column layout is rebuilt from the active table's column
 * definitions and written back to them after reordering or sorting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using RevitBoard.Ui;

namespace RevitBoard.Viewpoints
{
    /// <summary>Code-behind for <c>ViewpointWindow.xaml</c>.</summary>
    public partial class ViewpointWindow : Window
    {
        /// <summary>The viewpoints of one table.</summary>
        private IEnumerable<ViewpointEntry> EntriesOf(string? id)
        {
            // A null id matches entries whose TableId is null, which is how StoreRow stores rows
            // of the "issues" table; with no store the result is empty.
            return _store is null ? Enumerable.Empty<ViewpointEntry>() : _store.Entries.Where(e => e.Data.TableId == id);
        }

        /// <summary>Recreates the rows of the active table from the store (the new ones at the end), keeping them if nothing changed.</summary>
        private void UpdateTable()
        {
            // With no table or no store the grid is emptied rather than left showing rows of a
            // previous table.
            if (_activeTable is null || _store is null)
            {
                _rows.Clear();
                return;
            }

            // Materialised once because the sequence is enumerated several times below and each
            // pass would re-run the store query.
            var entries = EntriesOf(_activeTable.Id).ToList();
            // numbers shown: the stored ones stay, the others count up from 1 by creation date
            var shown = 0;
            var numbers = new Dictionary<string, int>();
            // Example: entries created in the order A (Number 0), B (Number 5), C (Number 0) get
            // A=1, B=5, C=2, because only unnumbered entries advance the counter.
            foreach (var entry in entries.OrderBy(e => e.Data.CreatedUtc))
                numbers[entry.Id] = entry.Data.Number > 0 ? entry.Data.Number : ++shown;

            // Computed once and passed to every row refresh so the author lists are built a single
            // time per update.
            var personas = People();
            // Index of the current rows by id; every id matched below is removed from it, so
            // whatever is left at the end belongs to rows no longer in the store.
            var rows = _rows.ToDictionary(r => r.Id);
            foreach (var entry in entries.ToList())
            {
                if (rows.TryGetValue(entry.Id, out var existing))
                {
                    // Removed before the skip check so that a row left untouched is still not
                    // treated as gone.
                    rows.Remove(entry.Id);
                    // unsaved edit in the row being edited (or nothing changed) → do not touch it
                    if ((_editing && ReferenceEquals(_list.SelectedItem, existing)) ||
                        (existing.Sig == RowVm.SignatureOf(entry) && existing.Number == numbers[entry.Id]))
                        continue;
                    // Refresh reuses the existing view model, which keeps its place and selection
                    // in the grid.
                    existing.Refresh(entry, numbers[entry.Id], personas);
                }
                else
                {
                    // New rows are appended, so rows created since the last update appear at the
                    // end rather than in number order.
                    _rows.Add(new RowVm(this, entry, numbers[entry.Id], personas));
                }

                // the checkbox reflects the checked set, whether the row is new or not
                var row = rows.ContainsKey(entry.Id) ? null : _rows.FirstOrDefault(r => r.Entry.Id == entry.Id);
                // Rows skipped by the continue above do not reach this step, so their checkbox
                // keeps its current state.
                row?.SetChecked(_checked.Contains(entry.Id));
            }

            // Rows whose entries were deleted or moved to another table leave the grid here.
            foreach (var gone in rows.Values)
                _rows.Remove(gone);
            // Comments are regrouped on every row, including those skipped above, because
            // GroupComments may change without the entry itself changing.
            foreach (var row in _rows)
                row.SetComments(GroupComments(row.Id));

            _counts.Text = $"{_rows.Count} row(s) · click a cell to edit · Ctrl+V pastes a picture into the selected row · " +
                "right-click a row for more";
        }

        /// <summary>The distinct authors usable in the selects (the people seen in the table).</summary>
        private List<string> People()
        {
            // The current user is always in the list, even when no entry exists yet; the set
            // removes duplicates that differ only in letter case and keeps the names sorted.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase) { _settings.EffectiveDisplayName };
            if (_store is not null)
            {
                // Walks the entries of every table in the store, not just the active one, so
                // people from other tables can also be picked.
                foreach (var entry in _store.Entries)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Data.Author)) names.Add(entry.Data.Author!);
                    if (!string.IsNullOrWhiteSpace(entry.Data.AssignedTo)) names.Add(entry.Data.AssignedTo!);
                    foreach (var comment in entry.Comments)
                        if (!string.IsNullOrWhiteSpace(comment.Author)) names.Add(comment.Author);
                }
            }
            return names.ToList();
        }

        /// <summary>The filter of the List tab above the grid.</summary>
        private bool Matches(RowVm row)
        {
            // A null selection (nothing chosen) passes every row, the same as "All statuses".
            var status = _status.SelectedItem as string;
            // "Not done" is the one choice that tests a group of statuses through Columns.IsDone
            // rather than comparing one value.
            if (status == "Not done" && Columns.IsDone(row.Status)) return false;
            if (status is not null && status != "All statuses" && status != "Not done" && row.Status != status) return false;
            var text = _search.Text.Trim();
            // Case-insensitive substring search on the trimmed text; blank or whitespace-only
            // input matches every row.
            return text.Length == 0 || row.SearchText.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The hint shows only for truly empty text; whitespace hides the hint but still
            // matches everything in Matches.
            _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Refreshing the default view re-runs its filter and sort over the same _rows
            // collection without rebuilding the rows.
            CollectionViewSource.GetDefaultView(_rows).Refresh();
        }

        private void Status_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CollectionViewSource.GetDefaultView(_rows).Refresh();
        }

        /// <summary>Applies a change to the row and to the store (to the last version, keeping the picture).</summary>
        internal void Update(RowVm row, Action<Viewpoint> change)
        {
            try
            {
                // The store applies the change to its current version of the entry; the row is
                // redrawn only after that succeeds.
                _store!.Update(row.Entry, change, _settings.EffectiveDisplayName);
                // Null personas: the refresh does not rebuild the author choices for a single-row
                // change.
                row.Refresh(row.Entry, row.Number, null);
            }
            catch (Exception ex)
            {
                Set("Not saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the viewpoint of the row to another table: another numbering and the columns of that table.
        /// </summary>
        private void MoveToTable(ViewpointEntry entry, string tableId)
        {
            // The number is taken from the target table before the move, so the row gets the next
            // free number there instead of keeping its old one.
            var number = _store!.NextNumber(tableId);
            _store.Update(entry, v => { v.TableId = tableId; v.Number = number; }, _settings.EffectiveDisplayName);
        }

        /// <summary>The New row button: adds one empty row to the selected table.</summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            // The returned entry is not needed here; AddEmptyRow already selects the new row.
            AddEmptyRow();
        }

        /// <summary>Adds an empty row (no view) to the selected table.</summary>
        public ViewpointEntry? AddEmptyRow()
        {
            // Returns null without storing anything when there is no store or no active table.
            if (_store is null || _activeTable is null) return null;
            // An empty CaptureResult has no camera, picture or selection, so the row is stored
            // without a view.
            return StoreRow(new CaptureResult(), _activeTable.Id, select: true)!;
        }

        /// <summary>
        /// Stores one new row in a table, and optionally selects it: the shared backend of the New row button and
        /// of the Table tab's toolbar, which all draw the row from the capture that created it.
        /// </summary>
        private ViewpointEntry? StoreRow(CaptureResult snap, string? tableId, bool select)
        {
            // One timestamp is used for the creation date, which UpdateTable later uses to order
            // unnumbered rows.
            var now = DateTime.UtcNow;
            // A null table id means the "issues" table; its rows are stored with a null TableId,
            // which EntriesOf matches again for a null id.
            tableId ??= "issues";
            // Rows with a camera get a name from DefaultName; rows without one are named after the
            // next number of the table, for example "Row 4".
            var v = new Viewpoint
            {
                Name = snap.Camera is not null ? DefaultName(snap) : $"Row {_store!.NextNumber(tableId)}",
                Author = _settings.EffectiveDisplayName,
                AuthorId = ViewpointStore.MyId,
                CreatedUtc = now,
                ModelName = snap.ModelName,
                Camera = snap.Camera,
                TableId = tableId == "issues" ? null : tableId,
                Number = _store!.NextNumber(tableId),
                Status = "Open",
                Elements = snap.Selection?.Elements ?? new List<ElementInfo>(),
                Level = snap.Selection?.Level,
                Location = snap.Selection?.Location,
            };

            // The new entry is created together with the captured picture, which may be absent for
            // an empty row.
            var entry = _store.Create(v, snap.Shot);
            // Marked as seen so the user's own new row does not show up as unseen.
            _picks.MarkSeen(entry);
            // The seen marks are written at once only when _transient is set.
            if (_transient) _picks.Save();

            // Rebuilt because the new row may add a level or location to the choices.
            _locations = BuildHereLocations();
            Log.Write($"row {entry.Id} #{v.Number} in table {tableId}: view={snap.Camera is not null} elements={v.Elements.Count} level=\"{v.Level}\" location=\"{v.Location}\"");
            // The table view is refreshed in place; otherwise the new entry is selected in the
            // list view after the note box is cleared.
            if (TableVisible)
            {
                UpdateTable();
                if (select)
                {
                    // The row is searched for after UpdateTable has added it; it can be missing
                    // when the entry belongs to another table than the one shown.
                    var row = _rows.FirstOrDefault(r => r.Entry.Id == entry.Id);
                    if (row is not null) { _list.SelectedItem = row; _list.ScrollIntoView(row); }
                }
                Set($"Row #{v.Number} added. Type its content, paste pictures (Ctrl+V), set status and who does it.");
            }
            else
            {
                _note.Text = "";
                RefreshList();
                _entries.SelectedItem = (_entries.ItemsSource as List<EntryItem>)?.FirstOrDefault(b => b.Id == entry.Id);
            }
            return entry;
        }

        private static RowVm? RowOf(object sender)
        {
            // Menu items and cell buttons carry their row as DataContext; anything else yields
            // null and the handlers return.
            return (sender as FrameworkElement)?.DataContext as RowVm;
        }

        private void Match_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            // Rows without a camera have no view to go to, so the click does nothing; Handled
            // keeps the click from reaching the grid row.
            if (row?.Entry.Data.Camera is not null) Match(row.Entry);
            e.Handled = true;
        }

        private void Picture_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row is null || _host is null) return;
            // The capture is passed as a callback so RefreshPicture decides when the host takes
            // the new picture.
            RefreshPicture(row.Entry, () => _host!.Capture(row.Entry));
        }

        private void Pen_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row is null) return;
            // Switches to the List tab, clears the note, selects the row there, then turns on the
            // pen tool for that row's picture.
            ShowTab("List");
            _note.Text = "";
            Select(row.Id);
            SetTool("Pen");
            Set($"Draw on the picture of row #{row.Number}; the Table tab shows the markup too.");
        }

        private void ClearMarkup_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            // Returns quietly when no markup file exists, so the confirmation box only appears
            // when there is something to remove.
            if (row is null || !File.Exists(row.Entry.MarkupPath)) return;
            if (MessageBox.Show(this, $"Remove the markup on the main picture of issue #{row.Number} (for everyone)?",
                    "TormeTia", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            try
            {
                // If this row's markup is the one shown on the canvas, drawing stops and the
                // strokes are cleared first, so the removed markup does not stay visible or get
                // saved back.
                if (_markupEntry?.Id == row.Id)
                {
                    _drawing = false;
                    _ink.Strokes = new System.Windows.Ink.StrokeCollection();
                }
                // Passing null as the markup removes it in the store.
                _store!.SaveMarkup(row.Entry, null, _settings.EffectiveDisplayName);
                row.Refresh(row.Entry, row.Number, null);
                Set($"Markup of issue #{row.Number} removed.");
            }
            catch (Exception ex)
            {
                Set("Not removed: " + ex.Message);
            }
        }

        private void Attach_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row is null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            // Counts only the files that decoded as pictures; unreadable or non-picture files are
            // skipped without a message of their own.
            var added = 0;
            foreach (var file in dialog.FileNames)
            {
                // Each file is read whole into memory before it is checked.
                var bytes = NormalizePicture(File.ReadAllBytes(file));
                if (bytes is null) continue;
                AddPicture(row, bytes);
                added++;
            }
            Set(added == 0 ? "No picture could be read from those files." : $"{added} picture(s) added to row #{row.Number}.");
        }

        /// <summary>Keeps PNG and JPEG as they are and converts any other picture to a PNG; undecodable → null.</summary>
        private static byte[]? NormalizePicture(byte[] raw)
        {
            // Anything shorter than 8 bytes is rejected before the first two bytes are inspected.
            if (raw is null || raw.Length < 8) return null;
            var png = raw[0] == 0x89 && raw[1] == 0x50;                           // \x89 P (PNG)
            var jpg = raw[0] == 0xFF && raw[1] == 0xD8;                           // \xFF \xD8 (JPEG)

            // Every input is decoded, including PNG and JPEG, so a file that only begins like one
            // but cannot be read still yields null.
            var source = DecodePicture(raw, 0);
            if (source is null) return null;
            // PNG and JPEG bytes are returned unchanged; any other decodable format, such as BMP
            // or GIF, is re-encoded as PNG.
            return png || jpg ? raw : RevitBoard.Storage.ImageStore.EncodePng(source);
        }

        /// <summary>Adds a picture to the row from any source (menu, paste).</summary>
        public void AddPicture(RowVm row, byte[] bytes)
        {
            try
            {
                // The store adds the picture to the entry's images; the row is redrawn so the new
                // thumbnail appears.
                _store!.AddImage(row.Entry, bytes, _settings.EffectiveDisplayName);
                row.Refresh(row.Entry, row.Number, null);
            }
            catch (Exception ex)
            {
                Set("Picture not added: " + ex.Message);
            }
        }

        /// <summary>Opens a thumbnail enlarged, together with the other pictures of its row.</summary>
        private void RowImage_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RowImage row) return;
            // The viewer gets all pictures of the row that owns the thumbnail and opens at the
            // clicked one; a thumbnail found in no row is shown alone at index 0.
            var candidates = _rows.FirstOrDefault(r => r.ImageThumbs.Contains(row))?.ImageThumbs ?? new List<RowImage> { row };
            ImageViewer.Show(this, candidates.Select(r => new ViewerImage(r.Path, r.Name)).ToList(), candidates.IndexOf(row));
        }

        /// <summary>Adds or removes the issue from the comparison.</summary>
        private void ToggleCompare_Click(object sender, RoutedEventArgs e)
        {
            // Compare toggles the entry, so the same handler both adds and removes it.
            if ((sender as FrameworkElement)?.DataContext is RowVm row) Compare(row.Entry);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RowImage thumb) return;
            // Returns without a message when the file cannot be read or decoded.
            if (DecodePicture(ReadPicture(thumb.Path), 0) is not { } image) return;
            try { System.Windows.Clipboard.SetImage(image); Set("Picture copied."); }
            catch (Exception ex) { Set("Not copied: " + ex.Message); }
        }

        private void DeleteImage_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RowImage thumb) return;
            // The owning row is found by searching every row's thumbnails, and the picture is
            // removed from the store by its name.
            if (_rows.FirstOrDefault(r => r.ImageThumbs.Contains(thumb)) is not { } row) return;
            try
            {
                _store!.RemoveImage(row.Entry, thumb.Name, _settings.EffectiveDisplayName);
                row.Refresh(row.Entry, row.Number, null);
            }
            catch (Exception ex)
            {
                Set("Not removed: " + ex.Message);
            }
        }

        /// <summary>Selects an element in Revit.</summary>
        private void Element_Select(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ElementInfo element || _host is null) return;
            // Any message from the host (for example when the element cannot be selected) is shown
            // in a dialog; a null message means the selection worked.
            _host.SelectElements(new[] { element.UniqueId }, message =>
            {
                if (message is not null) MessageBox.Show(this, message, "TormeTia", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }

        /// <summary>Selects in Revit all the elements of the issue.</summary>
        private void SelectInRevit_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            // Rows without elements do nothing, so the host is never asked to select an empty
            // list.
            if (row is null || _host is null || row.Entry.Data.Elements.Count == 0) return;
            _host.SelectElements(row.Entry.Data.Elements.Select(x => x.UniqueId).ToList(), message =>
            {
                if (message is not null) MessageBox.Show(this, message, "TormeTia", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }

        /// <summary>Fills the associated elements from the current selection in Revit (in progress or last).</summary>
        private void GetSelection_Click(object sender, RoutedEventArgs e)
        {
            var row = RowOf(sender);
            if (row is null || _host is null) return;
            // The selection arrives through a callback; an empty or missing selection only
            // produces a prompt and leaves the row unchanged.
            _host.ReadSelection(selection =>
            {
                if (selection is null || selection.Count == 0)
                {
                    MessageBox.Show(this, "Select one or more elements in Revit first.", "TormeTia",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The list is copied before storing so the row keeps its own list of elements.
                Update(row, v => v.Elements = selection.Elements.ToList());
                Set($"{selection.Count} element(s) associated to row #{row.Number}.");
            });
        }

        private void Cell_BeginEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            // While this flag is set, UpdateTable leaves the selected row untouched so the text
            // being typed is not overwritten.
            _editing = true;
        }

        private void Cell_EndEdit(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // after the cell finishes its edit: from here the refreshes may run again
            Dispatcher.BeginInvoke(new Action(EditDone), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Delete removes the checked rows, Ctrl+V pastes a picture into the selected row; both only from the table, never while typing.</summary>
        private void List_PreviewKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Delete acts only when rows are checked and focus is not in a text box or combo box,
            // so Delete still erases text while typing.
            if (e.Key == System.Windows.Input.Key.Delete && _checked.Count > 0
                && Keyboard.FocusedElement is not System.Windows.Controls.TextBox
                and not System.Windows.Controls.ComboBox)
            {
                DeleteChecked(askConfirmation: true);
                e.Handled = true;
                return;
            }

            // Anything other than Ctrl+V returns without handling the key, leaving normal keyboard
            // behaviour untouched.
            if (e.Key != System.Windows.Input.Key.V || (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox) return;
            if (_list.SelectedItem is not RowVm row) return;

            var bytes = ClipboardImage();
            // The key stays unhandled here, so the focused control still gets its normal paste.
            if (bytes is null) return;                               // no picture in the clipboard → normal Ctrl+V
            AddPicture(row, bytes);
            Set($"Picture pasted into row #{row.Number}.");
            e.Handled = true;
        }

        /// <summary>The picture in the clipboard (image, or png/bitmap file).</summary>
        internal static byte[]? ClipboardImage()
        {
            try
            {
                // Three sources are tried in order and the first usable one wins: a raw PNG
                // stream, dropped files, then a bitmap image.
                var data = System.Windows.Clipboard.GetDataObject();
                if (data is null) return null;

                // screenshot tools place the picture as a raw PNG stream ("PNG"), not as an image
                if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png)
                    return NormalizePicture(png.ToArray());
                // For dropped files, the first one that decodes as a picture is used and the rest
                // are ignored.
                if (data.GetDataPresent(System.Windows.DataFormats.FileDrop) && data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
                {
                    foreach (var file in files)
                        if (NormalizePicture(File.ReadAllBytes(file)) is { } picture) return picture;
                }
                // Bitmap images have their alpha fixed by FixClipboardAlpha and are always
                // returned as PNG.
                if (System.Windows.Clipboard.ContainsImage() &&
                    RevitBoard.Storage.ImageStore.FixClipboardAlpha(System.Windows.Clipboard.GetImage()) is { } image)
                    return RevitBoard.Storage.ImageStore.EncodePng(image);
            }
            catch
            {
            }
            // Any clipboard or file error lands in the empty catch and the result is null, the
            // same as when the clipboard holds no picture.
            return null;
        }

        private void List_ColumnsChanged(object? sender, System.Windows.Controls.DataGridColumnEventArgs e)
        {
            SaveColumns();
        }

        private void List_ColumnHeaderClick(object sender, MouseButtonEventArgs e)
        {
            if (_activeTable is null) return;
            // Sorting is saved only when a column actually has a sort direction; a header click
            // with no sort leaves the layout as it is.
            if (_list.Columns.Any(c => c.SortDirection is not null)) SaveColumns();
        }

        /// <summary>Stores the column order/width of the active table (after a column is reordered or a header is clicked).</summary>
        private void SaveColumns()
        {
            if (_activeTable is null) return;
            // Columns are taken in on-screen order; columns whose header is not a ColumnInfo, such
            // as one built without it, are left out.
            var columns = _list.Columns.OrderBy(c => c.DisplayIndex).Select(c => c.Header).OfType<ColumnInfo>().ToList();
            // Each width is the rounded rendered width, so resizing by dragging is stored too.
            foreach (var column in columns) column.Column.Width = Math.Round(_list.Columns.First(c => c.Header == column).ActualWidth);
            // Hidden columns are kept after the visible ones, so saving the layout never drops a
            // column definition.
            var all = columns.Select(h => h.Column).Concat(_activeTable.Columns.Where(c => !c.Visible)).ToList();
            _activeTable.Columns = all;
            Refill();
            // Clearing _saved here follows every change of the column layout.
            _saved = null;
        }

        /// <summary>Row menu: it opens by right-clicking a row (or on the selected one).</summary>
        private void List_ContextMenu(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            var menu = _list.ContextMenu!;
            // The menu is rebuilt from scratch on each opening, so its items always match the row
            // that was clicked.
            menu.Items.Clear();

            void MenuButton(string header, Action action, bool enabled = true)
            {
                var item = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = enabled };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }

            // A right-click on a row uses that row; otherwise the selected row is used. With
            // neither, Handled stops the empty menu from opening.
            var row = (e.OriginalSource as FrameworkElement)?.DataContext as RowVm ?? _list.SelectedItem as RowVm;
            if (row is null) { e.Handled = true; return; }
            // The clicked row becomes the selection so the user sees which row the menu acts on.
            _list.SelectedItem = row;
            MenuButton("Go to view", () => Match(row.Entry), row.HasView);
            MenuButton("Paste picture (Ctrl+V)", () =>
            {
                if (ClipboardImage() is { } bytes) AddPicture(row, bytes);
            });
            MenuButton("Open in the List tab (picture, markup, comments)", () =>
            {
                ShowTab("List");
                _note.Text = "";
                Select(row.Id);
            });

            var move = new System.Windows.Controls.MenuItem { Header = "Move to table" };
            // Only other tables are listed; with a single table the submenu has no items and is
            // disabled.
            foreach (var table in _tables.List().Where(t => t.Id != _activeTable?.Id))
            {
                var target = new System.Windows.Controls.MenuItem { Header = table.Name };
                target.Click += (_, _) => { MoveToTable(row.Entry, table.Id); Set($"Row #{row.Number} is now in table \"{table.Name}\"."); };
                move.Items.Add(target);
            }
            move.IsEnabled = move.Items.Count > 0;
            menu.Items.Add(move);
            menu.Items.Add(new System.Windows.Controls.Separator());
            // DeleteRows gets just this row, independent of the checked set.
            MenuButton("Delete row...", () => DeleteRows(new[] { row }));
        }

        /// <summary>Builds the columns of the active table: the check column, then each visible column with its stored width.</summary>
        private void BuildColumns()
        {
            // Cleared first so a table switch never mixes in columns of the previous table; with
            // no active table the grid has no columns.
            _list.Columns.Clear();
            if (_activeTable is null) return;

            _list.Columns.Add(CheckColumn());
            foreach (var definition in _activeTable.Columns.Where(c => c.Visible))
            {
                var column = CreateColumn(definition);
                if (column is null) continue;
                column.Header = new ColumnInfo { Column = definition };
                // Stored widths of 20 or less (including 0 for a column never sized) fall back to
                // 120, so no column opens too narrow to see.
                column.Width = definition.Width > 20 ? definition.Width : 120;
                _list.Columns.Add(column);
            }
        }

        /// <summary>The grid column of one column definition (own columns, or the built-in ones by key).</summary>
        private System.Windows.Controls.DataGridColumn? CreateColumn(ColumnDef definition)
        {
            // Columns the user created are built by OwnColumn; the others are chosen by their key.
            if (definition.Own) return OwnColumn(definition);

            // Unknown keys give null, and BuildColumns skips such definitions instead of failing.
            return definition.Key switch
            {
                "No" => TemplateColumn("NoCell", "Number"),
                "View" => TemplateColumn("ViewCell", null),
                "Images" => TemplateColumn("ImagesCell", null),
                "Content" => TextColumn("Content", multiline: true),
                "Elements" => TemplateColumn("ElementsCell", "ElementsText"),
                "Note" => TextColumn("Note", multiline: true),
                "Status" => TemplateColumn("StatusCell", "StatusOrder"),
                "Priority" => TemplateColumn("PriorityCell", "PriorityOrder"),
                "Discipline" => TemplateColumn("DisciplineCell", "Discipline"),
                "Assignee" => TemplateColumn("AssigneeCell", "AssignedTo"),
                "Due" => TemplateColumn("DueCell", "DueDate"),
                "Location" => TextColumn("LocationText"),
                "ElementType" => TextColumn("ElementType", readOnly: true),
                "Author" => TextColumn("Author", readOnly: true),
                "Created" => TextColumn("CreatedText", readOnly: true, sortPath: "CreatedUtc"),
                "Comments" => TextColumn("CommentsText", readOnly: true, sortPath: "CommentCount"),
                _ => null,
            };
        }

        /// <summary>A wrapping text column, edited in place in the colours of the window.</summary>
        private System.Windows.Controls.DataGridTextColumn TextColumn(string path, bool readOnly = false, bool multiline = false, string? sortPath = null)
        {
            // The display text wraps so long content grows the row height instead of being cut
            // off.
            var display = new Style(typeof(System.Windows.Controls.TextBlock));
            display.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap));

            var editing = new Style(typeof(System.Windows.Controls.TextBox));
            editing.Setters.Add(new Setter(System.Windows.Controls.TextBox.TextWrappingProperty, TextWrapping.Wrap));
            // Only multiline columns accept Enter as a new line; in other columns Enter ends the
            // edit.
            editing.Setters.Add(new Setter(System.Windows.Controls.Primitives.TextBoxBase.AcceptsReturnProperty, multiline));
            editing.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(0)));
            editing.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
            // FindResource throws if one of these brushes is missing from the window's resources.
            editing.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, FindResource("CanvasBrush")));
            editing.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, FindResource("TextBrush")));
            editing.Setters.Add(new Setter(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, FindResource("TextBrush")));

            // Read-only columns bind one way and cannot be edited; editable ones write back when
            // the editor loses focus, not on every keystroke.
            return new System.Windows.Controls.DataGridTextColumn
            {
                Binding = new Binding(path)
                {
                    Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                },
                IsReadOnly = readOnly,
                SortMemberPath = sortPath ?? path,
                ElementStyle = display,
                EditingElementStyle = editing,
            };
        }
    }
}
