/*
 * Shows one shared board window for whichever model is active, listing the boards of a folder and
 * drawing the open one on a canvas. The static methods are called from outside when the model
 * changes, closes or gets a shared folder; they swap the static context and reopen the library.
 * Opening, switching, renaming, deleting and closing all go through Leave, which saves the open
 * board before the session is dropped. A three-second timer calls SyncNow, which merges the canvas
 * with the file, writes it back and refreshes the presence and status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using RevitBoard.Board;
using RevitBoard.Model;
using RevitBoard.Storage;
using Path = System.IO.Path;

namespace RevitBoard
{
    /// <summary>
    /// The Board tool: the boards of the active model (or the personal ones) listed on the left, the open
    /// one on a <see cref="BoardCanvas"/>. The open board is a <see cref="BoardSession"/>: every few seconds
    /// it is merged with what others saved to the same file and written back, and <see cref="Presence"/>
    /// tells who else has it open.
    /// </summary>
    public sealed class BoardWindow : Window
    {
        /// <summary>
        /// The single open window; set by the constructor and cleared when that same window closes.
        /// </summary>
        static BoardWindow _instance;
        /// <summary>
        /// The active model, static so it survives the window closing and is set before any window
        /// exists; null means personal boards.
        /// </summary>
        static ModelContext _context;

        BoardSettings _settings = BoardSettings.Load();
        readonly BoardCanvas _canvas = new BoardCanvas();
        readonly ListBox _list = new ListBox { MinWidth = 190 };
        readonly TextBlock _where = new TextBlock { Margin = new Thickness(6, 4, 6, 4), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
        readonly TextBlock _status = new TextBlock { Margin = new Thickness(8, 3, 8, 3) };
        readonly Dictionary<BoardTool, ToggleButton> _tools = new Dictionary<BoardTool, ToggleButton>();
        readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        BoardSession _session;
        /// <summary>
        /// True while FillList rebuilds the list, so its selection changes do not reopen a board.
        /// </summary>
        bool _filling;

        /// <summary>Shows the board window for the model, or brings the open one forward on it.</summary>
        public static BoardWindow ShowSingle(IntPtr owner, ModelContext context)
        {
            // Set first so a new window's constructor lists this model's boards; an existing
            // window reopens its library here only when the model differs.
            SetModelContext(context);
            if (_instance == null)
            {
                var window = new BoardWindow();
                if (owner != IntPtr.Zero) new WindowInteropHelper(window).Owner = owner;
                window.Show();
            }
            else
            {
                if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
                _instance.Activate();
            }
            return _instance;
        }

        /// <summary>The active model changed: its boards are listed instead. Nothing happens for the same model.</summary>
        public static void SetModelContext(ModelContext context)
        {
            if (ModelContext.Same(_context, context)) return;
            _context = context;
            _instance?.OpenLibrary();
        }

        /// <summary>The model is closing: its open board is saved and the window falls back to the personal boards.</summary>
        public static void ModelClosing(string key)
        {
            // Only the model currently shown falls back; a null context makes Folder the personal
            // folder, and OpenLibrary's Leave saves the open board first.
            if (key != null && _context?.Key == key) SetModelContext(null);
        }

        /// <summary>The Tracker chose a shared folder for the model: its boards live there from now on.</summary>
        public static void SharedFolderChosen(string key, string folder)
        {
            if (key == null || _context?.Key != key) return;
            // A copy with the new folder replaces the context, keeping its key, name and cloud
            // flag, and the library is reopened on it directly.
            _context = new ModelContext { Key = _context.Key, Name = _context.Name, IsCloud = _context.IsCloud, BoardsFolder = folder };
            _instance?.OpenLibrary();
        }

        BoardWindow()
        {
            _instance = this;
            Title = "LorreNia Board";
            Width = _settings.Width; Height = _settings.Height;
            // A NaN Left means no saved position, so Windows places the window itself.
            if (!double.IsNaN(_settings.Left)) { WindowStartupLocation = WindowStartupLocation.Manual; Left = _settings.Left; Top = _settings.Top; }
            if (_settings.Maximized) WindowState = WindowState.Maximized;
            Topmost = _settings.Topmost;
            _canvas.NoteFontFamily = _settings.NoteFont; _canvas.NoteFontSize = _settings.NoteFontSize;
            _canvas.NoteColor = _settings.NoteColor; _canvas.NoteTextColor = _settings.NoteTextColor;
            _canvas.PenWidth = _settings.PenWidth; _canvas.HighlighterWidth = _settings.MarkerWidth;

            var bar = new ToolBar();
            bar.Items.Add(Button("New", (_, _) => NewBoard()));
            bar.Items.Add(Button("Rename", (_, _) => RenameBoard()));
            bar.Items.Add(Button("Delete", (_, _) => DeleteBoard()));
            bar.Items.Add(new Separator());
            // One toggle button per tool value; ShowState keeps their checked state matched to the
            // canvas tool.
            foreach (BoardTool tool in Enum.GetValues(typeof(BoardTool)))
            {
                var t = new ToggleButton { Content = tool.ToString(), Margin = new Thickness(1, 0, 1, 0) };
                t.Click += (_, _) => _canvas.Tool = tool;
                _tools[tool] = t;
                bar.Items.Add(t);
            }
            bar.Items.Add(new Separator());
            bar.Items.Add(Button("Undo", (_, _) => _canvas.Undo()));
            bar.Items.Add(Button("Redo", (_, _) => _canvas.Redo()));
            bar.Items.Add(Button("Fit", (_, _) => _canvas.Fit()));
            bar.Items.Add(Button("Theme", (_, _) => { Ui.Theme.SetToolTheme(!Ui.Theme.ToolIsDark()); ApplyTheme(); }));

            var side = new DockPanel();
            DockPanel.SetDock(_where, Dock.Top);
            side.Children.Add(_where);
            side.Children.Add(_list);
            side.Visibility = _settings.SidebarOpen ? Visibility.Visible : Visibility.Collapsed;
            // Each list item carries its board path in Tag.
            _list.SelectionChanged += (_, _) => { if (!_filling && _list.SelectedItem is ListBoxItem i) OpenBoard((string)i.Tag); };

            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            var statusBar = new StatusBar();
            statusBar.Items.Add(_status);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(statusBar);
            DockPanel.SetDock(side, Dock.Left);
            root.Children.Add(side);
            root.Children.Add(_canvas);
            Content = root;

            _canvas.StatusChanged += (_, _) => ShowState();
            _canvas.DirtyChanged += (_, _) => ShowState();
            _canvas.BoardFileDropped += (_, path) => OpenBoard(path);
            // Keys typed while a list item has focus are left to the list; all others go to the
            // canvas, which decides whether they are handled.
            PreviewKeyDown += (_, e) => { if (!(e.OriginalSource is ListBoxItem)) e.Handled = _canvas.HandleKeyDown(e); };
            PreviewKeyUp += (_, e) => _canvas.HandleKeyUp(e);
            _poll.Tick += (_, _) => SyncNow();
            Closing += (_, _) => Leave();
            // The instance is cleared only if it is still this window, so a newer window is not
            // forgotten.
            Closed += (_, _) => { _poll.Stop(); if (ReferenceEquals(_instance, this)) _instance = null; };
            ApplyTheme();
            OpenLibrary();
            _poll.Start();
        }

        static Button Button(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(1, 0, 1, 0) };
            b.Click += click;
            return b;
        }

        void ApplyTheme()
        {
            bool dark = Ui.Theme.ToolIsDark();
            Ui.Theme.Apply(this, dark);
            _canvas.ApplyTheme(dark);
        }

        /// <summary>The folder of the boards shown: the model's when it has one, else the personal folder.</summary>
        string Folder => !string.IsNullOrEmpty(_context?.BoardsFolder) ? _context.BoardsFolder
            : _settings.Model(_context?.Key, false)?.Folder is string f && f.Length > 0 ? f : _settings.EffectivePersonalFolder;

        /// <summary>
        /// Personal when there is no model or the model resolves to the personal folder (an exact
        /// string match), which decides where the last-board name is remembered.
        /// </summary>
        BoardScope Scope => _context == null || Folder == _settings.EffectivePersonalFolder ? BoardScope.Personal : BoardScope.Model;

        /// <summary>Lists the folder's boards and opens the last one used there (a new one when there is none).</summary>
        void OpenLibrary()
        {
            // Leave runs before the new folder is read for listing, so the board being left is
            // synced to its own file.
            Leave();
            string folder = Folder;
            _where.Text = Scope == BoardScope.Personal ? "My boards\n" + folder : (_context.Name ?? "Model") + " boards\n" + folder;
            var boards = BoardLibrary.List(folder);
            string last = Scope == BoardScope.Personal ? _settings.LastPersonalBoard : _settings.Model(_context.Key, false)?.LastBoard;
            // The last board is matched by file name ignoring case; with no boards at all a free
            // path named Board in the folder is opened instead.
            string open = boards.FirstOrDefault(b => string.Equals(Path.GetFileNameWithoutExtension(b), last, StringComparison.OrdinalIgnoreCase))
                          ?? boards.FirstOrDefault() ?? BoardLibrary.FreePath(folder, "Board");
            OpenBoard(open);
        }

        void FillList()
        {
            _filling = true;
            _list.Items.Clear();
            // The open board's path is added so a board not yet written to the folder still shows;
            // Distinct ignoring case keeps it from appearing twice.
            foreach (var path in BoardLibrary.List(Folder).Append(_session?.FilePath).Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var item = new ListBoxItem { Content = Path.GetFileNameWithoutExtension(path), Tag = path };
                _list.Items.Add(item);
                if (string.Equals(path, _session?.FilePath, StringComparison.OrdinalIgnoreCase)) _list.SelectedItem = item;
            }
            _filling = false;
        }

        void OpenBoard(string path)
        {
            // Reopening the board already open, compared ignoring case, does nothing, which also
            // stops the SelectionChanged handler from looping.
            if (path == null || string.Equals(path, _session?.FilePath, StringComparison.OrdinalIgnoreCase)) return;
            Leave();
            try
            {
                _session = BoardSession.Open(path, Scope, _context?.Key, ImageStore.Shared, out BoardDocument doc);
                _canvas.LoadDocument(doc);
                // Settings are reloaded before the last-board name is set so the save keeps what
                // was written since.
                _settings = BoardSettings.Load();
                if (Scope == BoardScope.Personal) _settings.LastPersonalBoard = _session.Name;
                else _settings.Model(_context.Key, true).LastBoard = _session.Name;
                _settings.Save();
                Presence.Touch(path, _settings.EffectiveDisplayName);
            }
            catch (Exception ex)
            {
                // On failure no session is kept and the canvas shows an empty document, so the
                // timer's SyncNow does nothing until another board opens.
                _session = null;
                _canvas.LoadDocument(new BoardDocument());
                MessageBox.Show(this, "The board could not be opened:\n" + ex.Message, "LorreNia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            FillList();
            ShowState();
        }

        /// <summary>Merges the open board with the file and writes it back (when either side changed).</summary>
        void SyncNow()
        {
            // Skipped while the canvas is busy so an edit in progress is not merged mid-way.
            if (_session == null || _canvas.IsBusy) return;
            Presence.Touch(_session.FilePath, _settings.EffectiveDisplayName);
            // The callback is asked only with a conflict count and returns true when the user
            // keeps their own version.
            var r = _session.Sync(_canvas.DocumentForSave(), _canvas.IsDirty, conflicts =>
                MessageBox.Show(this, $"{conflicts} item(s) were changed both here and by someone else.\n\nKeep your version?",
                    "LorreNia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            // A busy result changes nothing on screen; the next tick tries again.
            if (r.Busy) return;
            if (r.NewItems != null) _canvas.ReplaceItemsFromSync(r.NewItems);
            // The canvas is marked clean only when the write succeeded, so a failed save is
            // retried with the dirty flag still set.
            if (r.Error == null) _canvas.MarkClean();
            ShowState(r.Error != null ? "Not saved: " + r.Error
                : r.WasDeleted ? "Someone deleted this board; it was written again."
                : r.FromOthers > 0 ? $"{r.FromOthers} change(s) from others merged." : null);
        }

        /// <summary>Saves and leaves the open board.</summary>
        void Leave()
        {
            // With no session there is nothing to save, and the window bounds are not stored
            // either.
            if (_session == null) return;
            // Edits in progress end first so the final sync includes them.
            _canvas.EndEdit();
            SyncNow();
            Presence.Leave(_session.FilePath);
            _session = null;
            _settings = BoardSettings.Load();
            // RestoreBounds keeps the normal size while maximized; a non-positive width falls back
            // to the current size.
            _settings.Width = RestoreBounds.Width > 0 ? RestoreBounds.Width : Width;
            _settings.Height = RestoreBounds.Height > 0 ? RestoreBounds.Height : Height;
            _settings.Left = RestoreBounds.Left; _settings.Top = RestoreBounds.Top;
            _settings.Maximized = WindowState == WindowState.Maximized;
            _settings.Save();
        }

        void ShowState(string message = null)
        {
            foreach (var t in _tools) t.Value.IsChecked = t.Key == _canvas.Tool;
            if (_session == null) { _status.Text = message ?? "No board open."; return; }
            var others = Presence.Others(_session.FilePath);
            // Zoom is formatted as a whole percent, so 1.25 shows as about 125 %, followed by
            // other users from Presence and any message.
            _status.Text = _session.Name + (_canvas.IsDirty ? " (changed)" : "") + $"  ·  {_canvas.Zoom:P0}"
                + (others.Count > 0 ? "  ·  also here: " + string.Join(", ", others) : "")
                + (message != null ? "  ·  " + message : "");
        }

        void NewBoard()
        {
            // Ask returns the trimmed name or null when cancelled or blank.
            string name = Ask("New board", "Board");
            if (name == null) return;
            string path = BoardLibrary.FreePath(Folder, name);
            OpenBoard(path);
            // The sync writes the new board at once so it exists in the folder for others.
            SyncNow();
        }

        void RenameBoard()
        {
            if (_session == null) return;
            string name = Ask("Rename board", _session.Name);
            // Compared after SafeName, so a name that maps to the current file name is not a
            // rename.
            if (name == null || BoardLibrary.SafeName(name) == _session.Name) return;
            // Synced first so the file moved holds the latest content.
            SyncNow();
            string path = BoardLibrary.FreePath(Path.GetDirectoryName(_session.FilePath), name);
            try
            {
                // A board never written has no file to move; the session is still pointed at the
                // new path.
                if (File.Exists(_session.FilePath)) File.Move(_session.FilePath, path);
                // Presence for the old path is dropped; the next sync touches the new one.
                Presence.Leave(_session.FilePath);
                _session.Relocate(path);
            }
            catch (Exception ex) { ShowState("Not renamed: " + ex.Message); return; }
            FillList();
            ShowState();
        }

        void DeleteBoard()
        {
            if (_session == null || MessageBox.Show(this, $"Delete \"{_session.Name}\" for everyone?\n\nIt is moved to the .deleted folder.",
                    "LorreNia", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            string path = _session.FilePath;
            Presence.Leave(path);
            // The session is dropped before OpenLibrary so its Leave does not sync and write the
            // deleted board back.
            _session = null;
            try { if (File.Exists(path)) BoardLibrary.MoveToDeleted(path); }
            catch (Exception ex) { ShowState("Not deleted: " + ex.Message); }
            OpenLibrary();
        }

        /// <summary>A small name prompt; null when cancelled.</summary>
        string Ask(string title, string value)
        {
            var box = new TextBox { Text = value, Margin = new Thickness(10), MinWidth = 260 };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(10, 0, 10, 10), HorizontalAlignment = HorizontalAlignment.Right };
            var dialog = new Window { Title = title, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel { Children = { box, ok } } };
            ok.Click += (_, _) => dialog.DialogResult = true;
            dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            // The OK button sets DialogResult; closing the dialog another way gives a false or
            // null result, and both that and blank text return null.
            return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(box.Text) ? box.Text.Trim() : null;
        }
    }
}
