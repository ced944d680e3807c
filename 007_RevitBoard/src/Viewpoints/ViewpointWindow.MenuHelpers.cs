/*
 * Small state-holding helpers for the viewpoint window's row menu, row and entry matching, picture
 * viewing and Revit selection callbacks. Each class gets its fields filled in by the caller, and
 * one of its methods is then passed on as a delegate: a match predicate, an edit action, a
 * completion callback or a menu click handler. Those fields must be set before the delegate runs,
 * because no method checks them for null. Most helpers call back into the window through its
 * `Notify`, `EditRow`, `FillList` and `store` members.
 */
namespace RevitBoard.Viewpoints
{
    /// <summary>
    ///     Logica di interazione per ViewpointWindow.xaml
    /// </summary>
    public partial class ViewpointWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private sealed partial class EntryRowMatch
        {
            /// <summary>
            /// Predicate that is true for a row whose Id equals the stored entry's Id.
            /// </summary>
            internal bool Matches(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.Id == entry.Id;
            }
        }
        /// <summary>
        /// Edit action that moves a viewpoint into a table and gives it a new number.
        /// </summary>
        private sealed class TableMove
        {
            public string tableId;
            public int number;
            public TableMove()
            {
            }
            internal void Apply(RevitBoard.Viewpoints.Viewpoint viewpoint)
            {
                // The table id "issues" is stored as a null TableId, and any other id is kept as
                // it is. For example, ("issues", 7) gives TableId null and Number 7.
                viewpoint.TableId = tableId == "issues" ? null : tableId;
                viewpoint.Number = number;
            }
        }
        /// <summary>
        /// Matches by Id, with one overload for grid rows and one for stored entries, so the same
        /// entry can be found in both lists.
        /// </summary>
        private sealed class EntryMatch
        {
            public RevitBoard.Viewpoints.ViewpointEntry entry;
            public EntryMatch()
            {
            }
            internal bool Matches(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.Id == entry.Id;
            }
            internal bool Matches(RevitBoard.Viewpoints.ViewpointEntry item)
            {
                return item.Id == entry.Id;
            }
        }
        private sealed class RowRefresh
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm row;
            public RowRefresh()
            {
            }
            internal void Run()
            {
                // Re-renders the row from its own current entry and number, passing null for the
                // third argument.
                row.Refresh(row.Entry, row.Number, null);
            }
        }
        /// <summary>
        /// Opens a row picture in the viewer, keeping the row that owns it for the title.
        /// </summary>
        private sealed class PictureOpener
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage rowPicture;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm ownerRow;
            public PictureOpener()
            {
            }
            internal bool HasPicture(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                // Contains uses the list's equality test, so this finds the row whose thumbnails
                // hold this picture.
                return row.ImageThumbs.Contains(rowPicture);
            }
            internal RevitBoard.Ui.ViewerImage ToViewerImage(RevitBoard.Viewpoints.ViewpointWindow.RowImage picture)
            {
                // A new loader is made for each picture, so each deferred Load keeps its own
                // picture.
                RevitBoard.Viewpoints.ViewpointWindow.PictureLoader loader = new RevitBoard.Viewpoints.ViewpointWindow.PictureLoader();
                loader.picture = picture;
                RevitBoard.Ui.ViewerImage image = new RevitBoard.Ui.ViewerImage();
                // The number is padded to three digits: number 5 with name "a.jpg" gives "#005
                // a.jpg". If ownerRow is null the whole chain is null and formats as empty, giving
                // "#  a.jpg".
                image.Title = $"#{ownerRow?.Entry.Data.Number:000}  {loader.picture.Name}";
                // Loading is deferred; the bitmap is only read when the viewer invokes Load.
                image.Load = new System.Func<System.Windows.Media.Imaging.BitmapSource>(loader.Load);
                return image;
            }
        }
        private sealed class PictureLoader
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage picture;
            public PictureLoader()
            {
            }
            internal System.Windows.Media.Imaging.BitmapSource Load()
            {
                // Decodes the bytes read from the picture's Path; if LoadBitmap returns null, the
                // picture's in-memory Source is used instead.
                return RevitBoard.Viewpoints.ViewpointWindow.LoadBitmap(RevitBoard.Viewpoints.ViewpointWindow.ReadBytes(picture.Path), 0) ?? picture.Source;
            }
        }
        private sealed class PictureRowMatch
        {
            public RevitBoard.Viewpoints.ViewpointWindow.RowImage picture;
            public PictureRowMatch()
            {
            }
            internal bool HasPicture(RevitBoard.Viewpoints.ViewpointWindow.RowVm row)
            {
                return row.ImageThumbs.Contains(picture);
            }
        }
        private sealed class ElementSelected
        {
            public RevitBoard.Viewpoints.ViewpointWindow window;
            public RevitBoard.Viewpoints.ElementInfo element;
            public ElementSelected()
            {
            }
            internal void Done(string message)
            {
                // A null message means success, and a default text naming the element Id is shown;
                // a non-null message is shown unchanged.
                window.Notify(message ?? string.Concat("Element ", element.Id, " selected in Revit."));
            }
        }
        private sealed class RowElementsSelected
        {
            public RevitBoard.Viewpoints.ViewpointWindow window;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm row;
            public RowElementsSelected()
            {
            }
            internal void Done(string message)
            {
                // As above, but the default text counts the row's stored elements and names the
                // row number.
                window.Notify(message ?? $"{row.Entry.Data.Elements.Count} element(s) of row #{row.Number} selected in Revit.");
            }
        }
        private sealed class SelectionTaker
        {
            public RevitBoard.Viewpoints.ViewpointWindow window;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm row;
            public SelectionTaker()
            {
            }
            /// <summary>
            /// Callback for a Revit selection read. An error wins first, then an empty selection;
            /// only a non-empty selection edits the row.
            /// </summary>
            internal void Take(RevitBoard.Viewpoints.SelectionInfo selection)
            {
                RevitBoard.Viewpoints.ViewpointWindow.SelectionUpdate update = new RevitBoard.Viewpoints.ViewpointWindow.SelectionUpdate();
                update.selection = selection;
                if (update.selection.Error != null)
                {
                    window.Notify(update.selection.Error);
                    return;
                }
                if (update.selection.Elements.Count == 0)
                {
                    window.Notify("Nothing is selected in Revit: select the elements, then press  From selection  again.");
                    return;
                }
                // The change goes through EditRow with SelectionUpdate.Apply as the edit, and the
                // notice after it reports the count that was taken.
                window.EditRow(row, new System.Action<RevitBoard.Viewpoints.Viewpoint>(update.Apply));
                window.Notify($"Row #{row.Number}: {update.selection.Elements.Count} element(s) taken from the Revit selection.");
            }
        }
        private sealed class SelectionUpdate
        {
            public RevitBoard.Viewpoints.SelectionInfo selection;
            public SelectionUpdate()
            {
            }
            internal void Apply(RevitBoard.Viewpoints.Viewpoint viewpoint)
            {
                // Elements are always replaced. Level and Location are only overwritten when the
                // selection has non-empty values, so existing ones are kept otherwise.
                viewpoint.Elements = selection.Elements;
                if (!string.IsNullOrEmpty(selection.Level))
                {
                    viewpoint.Level = selection.Level;
                }
                if (!string.IsNullOrEmpty(selection.Location))
                {
                    viewpoint.Location = selection.Location;
                }
            }
        }
        private sealed class HeaderMatch
        {
            public RevitBoard.Viewpoints.ViewpointWindow.HeaderTag header;
            public HeaderMatch()
            {
            }
            internal bool Matches(System.Windows.Controls.DataGridColumn column)
            {
                // The object casts force a reference comparison, so a column matches only when its
                // Header is this exact HeaderTag instance.
                return (object) column.Header == (object) header;
            }
        }
        /// <summary>
        /// Builds the context menu for a single row; menu, window and row must be set before any
        /// item is added.
        /// </summary>
        private sealed class RowMenu
        {
            public System.Windows.Controls.ContextMenu menu;
            public RevitBoard.Viewpoints.ViewpointWindow window;
            public RevitBoard.Viewpoints.ViewpointWindow.RowVm row;
            public System.Func<RevitBoard.Viewpoints.TableDef, bool> tableFilter;
            public RowMenu()
            {
            }
            /// <summary>
            /// Each item gets its own MenuAction wrapper so that a click invokes only that item's
            /// action; items are enabled unless enabled is false.
            /// </summary>
            internal void AddItem(string header, System.Action action, bool enabled = true)
            {
                RevitBoard.Viewpoints.ViewpointWindow.MenuAction handler = new RevitBoard.Viewpoints.ViewpointWindow.MenuAction();
                handler.action = action;
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                item.Header = header;
                item.IsEnabled = enabled;
                item.Click += new System.Windows.RoutedEventHandler(handler.OnClick);
                menu.Items.Add(item);
            }
            internal void GoToView()
            {
                window.GoTo(row.Entry);
            }
            internal void PastePicture()
            {
                // A null result means the clipboard holds no picture, and the user is told so
                // instead.
                byte[] picture = RevitBoard.Viewpoints.ViewpointWindow.ClipboardPicture();
                if (picture != null)
                {
                    window.AddPicture(row, picture);
                    return;
                }
                window.Notify("No picture on the clipboard.");
            }
            internal void ShowInList()
            {
                // Switches to the List tab and empties rn before selecting the row by its Id.
                window.ShowTab("List");
                window.rn.Text = "";
                window.Select(row.Id);
            }
            internal bool IsOtherTable(RevitBoard.Viewpoints.TableDef table)
            {
                // True for every table except the one shown now; used to list the tables a row can
                // be moved to.
                return table.Id != window.shownTable.Id;
            }
            internal void DeleteRow()
            {
                // Nothing is deleted unless the user confirms with OK; Cancel or closing the box
                // returns here.
                if (System.Windows.MessageBox.Show(window, $"Delete row #{row.Number} (its viewpoint, pictures and comments) for everyone?\n\nIt is moved to Viewpoints\\.deleted.", "TormeTia", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
                {
                    return;
                }
                try
                {
                    // The deletion is recorded under the effective display name, then the comment
                    // count is recomputed before the list is refilled.
                    window.store.Delete(row.Entry, window.settings.EffectiveDisplayName);
                    window.knownComments = window.CountComments();
                    window.FillList();
                    window.Notify("Row deleted.");
                } catch (System.Exception ex)
                {
                    // Any failure is only reported; the list is not refilled, so it keeps showing
                    // the row.
                    window.Notify(string.Concat("Not deleted: ", ex.Message));
                }
            }
        }
        private sealed class MenuAction
        {
            public System.Action action;
            public MenuAction()
            {
            }
            /// <summary>
            /// Adapts a plain Action to a routed click handler.
            /// </summary>
            internal void OnClick(object sender, System.Windows.RoutedEventArgs e)
            {
                action.Invoke();
            }
        }
        private sealed class MoveToTableItem
        {
            public RevitBoard.Viewpoints.TableDef table;
            public RevitBoard.Viewpoints.ViewpointWindow.RowMenu menu;
            public MoveToTableItem()
            {
            }
            internal void OnClick(object sender, System.Windows.RoutedEventArgs e)
            {
                // Moves the row's entry to the chosen table by Id, refills the list, then reports
                // the table's display Name.
                menu.window.MoveToTable(menu.row.Entry, table.Id);
                menu.window.FillList();
                menu.window.Notify(string.Concat("Row moved to \"", table.Name, "\"."));
            }
        }
    }
}
