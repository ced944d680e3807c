/*
 * Hosts an editable whiteboard inside a WPF grid. Item views sit on a world canvas that one
 * zoom-and-pan matrix transforms. Selection outlines, handles, the marquee and the eraser ring are
 * redrawn in screen coordinates on a second canvas above it, which ignores hit tests. Every edit
 * first serializes the whole item list to XML, applies the change, then pushes that snapshot on
 * the undo stack and marks the board dirty. Undo and redo restore a complete snapshot and rebuild
 * every view. Mouse input runs as one captured gesture: it starts on button down, advances on each
 * move, and commits on release or capture loss. Keys reach the board only through HandleKeyDown
 * and HandleKeyUp called by the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RevitBoard.Model;
using RevitBoard.Storage;

namespace RevitBoard.Board
{
    /// <summary>
    /// The shared whiteboard. Holds a <see cref="BoardDocument"/>, renders its items on a zoomed
    /// and panned world canvas, and implements every interaction (tools, selection, undo,
    /// clipboard, image interchange).
    /// </summary>
    public sealed class BoardCanvas : Grid
    {
        /// <summary>
        /// Clipboard format under which copied items travel as XML; Paste checks it before any
        /// image, file or text format, so copies between boards keep full item data.
        /// </summary>
        public const string ItemsClipboardFormat = "RevitBoard.Items";

        /// <summary>
        /// Half-width in screen pixels of the square grab zone around each resize handle; handles
        /// are drawn 9 px wide, so the zone is twice the size of the visible square.
        /// </summary>
        private const double HandleRadius = 9;
        /// <summary>
        /// Limits for the zoom factor, enforced by ZoomAt and LoadDocument; Fit uses MinZoom but
        /// caps its own maximum at 4.
        /// </summary>
        private const double MinZoom = 0.02;
        private const double MaxZoom = 50;

        /// <summary>
        /// Kept as a color rather than only as the background brush so RenderToBitmap can paint
        /// flattened images with the same background; starts as the dark theme color until
        /// ApplyTheme runs.
        /// </summary>
        private Color _canvasColor = RevitBoard.Ui.Theme.CanvasColor(dark: true);

        /// <summary>
        /// Frozen once, so every adorner rebuild reuses the same immutable brushes.
        /// </summary>
        private static readonly Brush SelectionClr = Frozen(new SolidColorBrush(Color.FromRgb(61, 155, 255)));
        private static readonly Brush SelectionFill = Frozen(new SolidColorBrush(Color.FromArgb(48, 61, 155, 255)));
        /// <summary>
        /// Lower-case extensions accepted by IsImagePath, which lower-cases the file's extension
        /// before comparing.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico" };
        /// <summary>
        /// Freezes a freezable in place and returns it, so a brush can be frozen inside a field
        /// initializer.
        /// </summary>
        private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

        /// <summary>
        /// Image bytes are added to this shared store, which returns an id; image items carry only
        /// that id and fetch their bitmap through Get.
        /// </summary>
        private readonly ImageStore _images = ImageStore.Shared;
        /// <summary>
        /// World-space layer: every item element lives here and moves with the single view
        /// transform.
        /// </summary>
        private readonly Canvas _items = new Canvas();
        /// <summary>
        /// Screen-space overlay that UpdateAdorners clears and refills; with hit testing off,
        /// clicks pass through to the board underneath.
        /// </summary>
        private readonly Canvas _adorners = new Canvas { IsHitTestVisible = false };
        private readonly TextBlock _placeholder;
        /// <summary>
        /// Uniform scale plus translation, kept identical to WorldToScreen so overlay rectangles
        /// line up with the items.
        /// </summary>
        private readonly MatrixTransform _view = new MatrixTransform();
        /// <summary>
        /// Maps each document item to the view that renders it; Rebuild clears and refills it, and
        /// every removal path drops the matching entry.
        /// </summary>
        private readonly Dictionary<BoardItem, ItemView> _views = new Dictionary<BoardItem, ItemView>();
        /// <summary>
        /// Order here is the order items were selected; Copy, Duplicate, Reorder and RenderToBitmap
        /// re-read document order instead.
        /// </summary>
        private readonly List<BoardItem> _selection = new List<BoardItem>();
        private readonly UndoStack _undo = new UndoStack();

        private BoardDocument _doc = new BoardDocument();
        /// <summary>
        /// Screen pixels per world unit.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Screen position, in pixels, of the world origin.
        /// </summary>
        private Vector _pan;

        private BoardTool _tool = BoardTool.Select;
        /// <summary>
        /// True while Space is held with the board handling keys; a left press then pans instead of
        /// using the current tool.
        /// </summary>
        private bool _spaceHeld;

        // Gesture state (mouse).
        private enum Gesture { None, Pan, Move, Resize, Marquee, Draw, Erase }
        /// <summary>
        /// At most one gesture runs at a time; None means idle, and IsBusy reports anything else.
        /// </summary>
        private Gesture _gesture = Gesture.None;
        private Point _lastScreen;     // screen point of the previous event
        private Point _lastWorld;      // world point of the previous event
        private Point _marqueeStart;   // screen point where the marquee began
        private Point _originWorld;    // resize anchor (the corner opposite the grabbed one)
        private double _grabDistance;  // resize: world distance from the anchor to the grabbed corner
        private double _scaleApplied;  // resize: scale factor already applied this gesture
        /// <summary>
        /// Selection from before the marquee started; it holds the old selection only when Shift or
        /// Ctrl was held, otherwise it is empty.
        /// </summary>
        private List<BoardItem> _marqueePrior;
        private string _gestureSnapshot;   // undo snapshot captured just before a gesture changes items
        private bool _changed;             // did the gesture actually change items?
        /// <summary>
        /// Stroke being drawn; it joins the document on press so it renders live while the pointer
        /// moves.
        /// </summary>
        private StrokeItem _drawing;
        private Point? _cursorScreen;      // last known pointer position (screen), for hover/paste feedback

        // Inline note editing.
        private NoteItemView _editingView;
        /// <summary>
        /// Whole-board XML taken when editing began, committed as the undo step if the text of an
        /// existing note changed.
        /// </summary>
        private string _editSnapshot;
        /// <summary>
        /// Text before editing, compared on EndEdit to decide whether anything needs recording.
        /// </summary>
        private string _editOriginalText = "";
        /// <summary>
        /// Set when editing a note that AddNoteAt just created; EndEdit removes such a note if it
        /// is left blank.
        /// </summary>
        private bool _editIsNew;

        // Raised when a .rboard file is dragged onto the board, so the host can open it as a board.
        public event EventHandler<string> BoardFileDropped;

        /// <summary>
        /// Raised only when IsDirty flips, and unconditionally by LoadDocument.
        /// </summary>
        public event EventHandler DirtyChanged;
        /// <summary>
        /// Raised after most selection, view, tool and edit changes so the host can refresh status
        /// and toolbars.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Child order decides drawing order: items first, then the overlay, then the placeholder
        /// hint, so outlines and handles paint above the items.
        /// </summary>
        public BoardCanvas()
        {
            Background = new SolidColorBrush(_canvasColor);
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;
            AllowDrop = true;

            // Only the item layer is transformed; the overlay converts world rectangles to screen
            // ones itself.
            _items.RenderTransform = _view;

            _placeholder = new TextBlock
            {
                Text = "Ctrl+V paste an image or text  ·  drop image files here\n" +
                       "N note  ·  P pen  ·  H highlighter  ·  E eraser  ·  V select\n" +
                       "Wheel zoom  ·  middle drag or Space+drag pan  ·  F fit all",
                Foreground = Frozen(new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80))),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                LineHeight = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            Children.Add(_items);
            Children.Add(_adorners);
            Children.Add(_placeholder);

            // The initial UpdateTransform sets the identity matrix (zoom 1, pan 0) and draws the
            // first overlay.
            SizeChanged += OnSizeChanged;
            UpdateTransform();
        }

        /// <summary>
        /// The view matrix does not depend on the control size, so only the overlay needs redrawing
        /// after a resize.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateAdorners();

        // ------------------------------------------------------------------
        // State the host reads.
        // ------------------------------------------------------------------
        public BoardDocument Document => _doc;
        /// <summary>
        /// Exposes the live selection list, not a copy.
        /// </summary>
        public IReadOnlyList<BoardItem> Selection => _selection;
        public double Zoom => _zoom;
        public bool IsDirty { get; private set; }
        public bool IsEditing => _editingView != null;
        public bool CanUndo => _undo.CanUndo;
        public bool CanRedo => _undo.CanRedo;
        /// <summary>
        /// True while a note is being edited or a mouse gesture is in progress.
        /// </summary>
        public bool IsBusy => _editingView != null || _gesture != Gesture.None;

        /// <summary>
        /// Replaces the background and placeholder brushes; the hint text is a slightly lighter
        /// grey on the light theme.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            _canvasColor = RevitBoard.Ui.Theme.CanvasColor(dark);
            Background = new SolidColorBrush(_canvasColor);
            _placeholder.Foreground = new SolidColorBrush(dark ? Color.FromRgb(0x80, 0x80, 0x80) : Color.FromRgb(0x90, 0x90, 0x90));
        }

        /// <summary>
        /// Replaces the board's items with a newer version received from elsewhere. Items that are
        /// still present stay selected; the undo history is cleared.
        /// </summary>
        public void ReplaceItemsFromSync(List<BoardItem> items)
        {
            // The incoming items are different objects, so the selection carries over by Id;
            // selected items missing from the new list drop out.
            var remainingSelection = new HashSet<string>(_selection.Select(s => s.Id));
            _doc.Items = items;
            _selection.Clear();
            _selection.AddRange(_doc.Items.Where(i => remainingSelection.Contains(i.Id)));
            // Old snapshots describe a different version of the board, so the history is cleared;
            // IsDirty is left unchanged.
            _undo.Clear();
            Rebuild();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Which tool a left-drag on empty canvas currently uses.</summary>
        public BoardTool Tool
        {
            get => _tool;
            set
            {
                if (_tool == value) return;
                EndEdit();
                _tool = value;
                UpdateCursor(_cursorScreen ?? new Point(-1, -1));
                UpdateAdorners();
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// MarkClean and MarkDirty raise DirtyChanged only when the flag actually changes.
        /// </summary>
        public void MarkClean()
        {
            if (!IsDirty) return;
            IsDirty = false;
            DirtyChanged?.Invoke(this, EventArgs.Empty);
        }

        private void MarkDirty()
        {
            if (IsDirty) return;
            IsDirty = true;
            DirtyChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null document becomes an empty one. The stored view is applied only when its zoom is
        /// positive; otherwise the current zoom and pan stay. IsDirty is forced false and
        /// DirtyChanged fires even if the board was already clean.
        /// </summary>
        public void LoadDocument(BoardDocument doc)
        {
            EndEdit();
            _doc = doc ?? new BoardDocument();
            _selection.Clear();
            _undo.Clear();
            Rebuild();
            if (_doc.Zoom > 0)
            {
                _zoom = Clamp(_doc.Zoom, MinZoom, MaxZoom);
                _pan = new Vector(_doc.ViewX, _doc.ViewY);
                UpdateTransform();
            }
            IsDirty = false;
            DirtyChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends any edit so typed text is in its note, writes the current pan and zoom into the
        /// document, and returns the live document object.
        /// </summary>
        public BoardDocument DocumentForSave()
        {
            EndEdit();
            _doc.ViewX = _pan.X;
            _doc.ViewY = _pan.Y;
            _doc.Zoom = _zoom;
            return _doc;
        }

        // ------------------------------------------------------------------
        // Coordinate spaces.
        // ------------------------------------------------------------------
        public Point ScreenToWorld(Point s) => new Point((s.X - _pan.X) / _zoom, (s.Y - _pan.Y) / _zoom);
        public Point WorldToScreen(Point w) => new Point(w.X * _zoom + _pan.X, w.Y * _zoom + _pan.Y);
        /// <summary>
        /// Converting two corners is enough because the mapping has no rotation. An empty rect is
        /// returned unchanged, because Rect.Empty has infinite coordinates and cannot be mapped.
        /// </summary>
        private Rect WorldToScreen(Rect r) => r.IsEmpty ? r : new Rect(WorldToScreen(r.TopLeft), WorldToScreen(r.BottomRight));

        private void UpdateTransform()
        {
            _view.Matrix = new Matrix(_zoom, 0, 0, _zoom, _pan.X, _pan.Y);
            UpdateAdorners();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the world point under the given screen point fixed. Example: zoom 1, pan 0, screen
        /// (200,100), factor 2 gives world (200,100), zoom 2 and pan (-200,-100); mapping (200,100)
        /// back gives (200,100) again. Pan is computed after clamping, so the point stays fixed at
        /// the zoom limits too.
        /// </summary>
        public void ZoomAt(Point screen, double factor)
        {
            var world = ScreenToWorld(screen);
            _zoom = Clamp(_zoom * factor, MinZoom, MaxZoom);
            _pan = new Vector(screen.X - world.X * _zoom, screen.Y - world.Y * _zoom);
            UpdateTransform();
        }

        /// <summary>
        /// Factor 1/_zoom makes the new zoom exactly 1, pivoting on the view centre.
        /// </summary>
        public void ZoomActualSize() => ZoomAt(ViewCenter, 1.0 / _zoom);      // back to 100%

        private Point ViewCenter => new Point(ActualWidth / 2.0, ActualHeight / 2.0);

        /// <summary>Zoom/pan so the selection (or, with nothing selected, everything) is visible.</summary>
        public void Fit(bool selectionFirst = true)
        {
            // Example: control 800×600, bounds 1000×200 at the origin. scaleX = 720/1000 = 0.72
            // and scaleY = 520/200 = 2.6, so zoom is 0.72. Centre (500,100) then gives pan
            // (40,228), centring the content with at least 40 px of margin.
            var bounds = BoundsOf(selectionFirst && _selection.Count > 0 ? _selection : _doc.Items);
            const double margin = 40;
            // An empty board, or a control not laid out yet (under 10 px), resets to 100% at the
            // origin instead of computing a scale.
            if (bounds.IsEmpty || ActualWidth < 10 || ActualHeight < 10)
            {
                _zoom = 1; _pan = new Vector(0, 0);
                UpdateTransform();
                return;
            }
            // Width and height are floored at 1 to avoid dividing by zero for zero-size items such
            // as a one-point stroke.
            var scaleX = (ActualWidth - margin * 2) / Math.Max(bounds.Width, 1);
            var scaleY = (ActualHeight - margin * 2) / Math.Max(bounds.Height, 1);
            // Capped at 4 so one small item is not blown up to fill the view.
            _zoom = Clamp(Math.Min(scaleX, scaleY), MinZoom, 4);
            var c = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            _pan = new Vector(ActualWidth / 2 - c.X * _zoom, ActualHeight / 2 - c.Y * _zoom);
            UpdateTransform();
        }

        // ------------------------------------------------------------------
        // Rendering items.
        // ------------------------------------------------------------------
        private void Rebuild()
        {
            _items.Children.Clear();
            _views.Clear();
            foreach (var item in _doc.Items) AddView(item);
            UpdateAdorners();
        }

        private void AddView(BoardItem item)
        {
            // Notes raise HeightChanged when their rendered height changes, so outlines and
            // handles are redrawn to follow them.
            var view = ItemView.Create(item, _images);
            if (view is NoteItemView note) note.HeightChanged += (s, e) => UpdateAdorners();
            _views[item] = view;
            // Appends the element on top; callers keep document order and child order in step by
            // appending the item to the document too.
            _items.Children.Add(view.Element);
        }

        /// <summary>
        /// Items without a view are skipped.
        /// </summary>
        private void RefreshViews(IEnumerable<BoardItem> items)
        {
            foreach (var item in items)
                if (_views.TryGetValue(item, out var view)) view.Update();
        }

        // ------------------------------------------------------------------
        // Selection adorners.
        // ------------------------------------------------------------------
        private void UpdateAdorners()
        {
            // The overlay keeps no state of its own: each call clears it and redraws it from the
            // selection, tool, gesture and pointer position.
            _adorners.Children.Clear();
            // The hint shows only while the board has no items.
            _placeholder.Visibility = _doc.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Selection outlines + bounds + handles.
            foreach (var item in _selection)
            {
                var outline = WorldToScreen(item.Bounds);
                if (!outline.IsEmpty) AddOutline(outline, SelectionClr, null, 1, false);
            }

            // Handles appear under the same conditions CornerHit uses to accept a grab, plus none
            // during a marquee drag.
            if (_selection.Count > 0 && _tool == BoardTool.Select && _editingView == null && _gesture != Gesture.Marquee)
            {
                var bounds = WorldToScreen(BoundsOf(_selection));
                if (!bounds.IsEmpty)
                {
                    // The dashed combined box appears only for a multi-selection; each handle is a
                    // 9 px white square centred on a corner.
                    if (_selection.Count > 1) AddOutline(bounds, SelectionClr, null, 1, dashed: true);
                    foreach (var c in Corners(bounds))
                        AddOutline(new Rect(c.X - 4.5, c.Y - 4.5, 9, 9), SelectionClr, Brushes.White, 1);
                }
            }

            // Marquee rectangle.
            if (_gesture == Gesture.Marquee && _cursorScreen.HasValue)
                AddOutline(new Rect(_marqueeStart, _cursorScreen.Value), SelectionClr, SelectionFill, 1);

            // Eraser indicator.
            if (_tool == BoardTool.Eraser && _cursorScreen.HasValue)
            {
                // A 20 px ring centred on the pointer; EraseAt's tolerance is 10 screen px, so the
                // ring shows the erase reach.
                var indicator = new Ellipse { Width = 20, Height = 20, Stroke = Brushes.White, StrokeThickness = 1 };
                Canvas.SetLeft(indicator, _cursorScreen.Value.X - 10);
                Canvas.SetTop(indicator, _cursorScreen.Value.Y - 10);
                _adorners.Children.Add(indicator);
            }
        }

        private void AddOutline(Rect screenRect, Brush stroke, Brush fill, double thickness, bool dashed = false)
        {
            // Width and height are floored at 1 px so zero-size bounds still show an outline.
            var rect = new Rectangle { Width = Math.Max(screenRect.Width, 1), Height = Math.Max(screenRect.Height, 1), Stroke = stroke, Fill = fill, StrokeThickness = thickness };
            if (dashed) rect.StrokeDashArray = new DoubleCollection { 4, 3 };
            Canvas.SetLeft(rect, screenRect.X);
            Canvas.SetTop(rect, screenRect.Y);
            _adorners.Children.Add(rect);
        }

        /// <summary>
        /// Order is top-left, top-right, bottom-right, bottom-left, so index (i + 2) % 4 is the
        /// diagonal opposite; the resize anchor and the cursor choice (0/2 vs 1/3) rely on this.
        /// </summary>
        private static Point[] Corners(Rect r) => new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };

        /// <summary>
        /// Starts from Rect.Empty, which Union leaves unchanged, so no items yield an empty rect
        /// that callers test for.
        /// </summary>
        private static Rect BoundsOf(IEnumerable<BoardItem> items)
        {
            var r = Rect.Empty;
            foreach (var item in items) r.Union(item.Bounds);
            return r;
        }

        // ------------------------------------------------------------------
        // Selection.
        // ------------------------------------------------------------------
        public void SelectAll()
        {
            // Selects in document order.
            EndEdit();
            _selection.Clear();
            _selection.AddRange(_doc.Items);
            SelectionChanged();
        }

        public void ClearSelection()
        {
            // No notification when nothing was selected.
            if (_selection.Count == 0) return;
            _selection.Clear();
            SelectionChanged();
        }

        /// <summary>
        /// Passing null clears the selection.
        /// </summary>
        private void SetSelection(BoardItem item)
        {
            _selection.Clear();
            if (item != null) _selection.Add(item);
            SelectionChanged();
        }

        private void SelectionChanged()
        {
            UpdateAdorners();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Item edits with undo.
        // ------------------------------------------------------------------
        private string Snap() => BoardFile.ItemsToXml(_doc.Items);

        /// <summary>
        /// The caller must take the snapshot before changing items and call this afterwards; the
        /// snapshot is the state that Undo returns to.
        /// </summary>
        private void Commit(string beforeSnapshot)
        {
            _undo.Push(beforeSnapshot);
            MarkDirty();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Restore(string snapshot)
        {
            // Deserialized items are new objects, so the selection carries over by Id before all
            // views are rebuilt.
            var preserve = new HashSet<string>(_selection.Select(s => s.Id));
            _doc.Items = BoardFile.ItemsFromXml(snapshot);
            _selection.Clear();
            _selection.AddRange(_doc.Items.Where(i => preserve.Contains(i.Id)));
            Rebuild();
            // Marks the board dirty after every restore, even when it lands back on the saved
            // state.
            MarkDirty();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Undo()
        {
            EndEdit();
            if (!_undo.CanUndo) return;
            // Ending the edit first commits any typed text as its own step. The current state is
            // handed to the undo stack, which returns the state to restore.
            Restore(_undo.Undo(Snap()));
        }

        public void Redo()
        {
            EndEdit();
            if (!_undo.CanRedo) return;
            Restore(_undo.Redo(Snap()));
        }

        public void AddItems(IList<BoardItem> items)
        {
            // Null or empty input adds nothing and leaves no undo entry.
            if (items == null || items.Count == 0) return;
            EndEdit();
            // One snapshot covers the whole batch, so a multi-item paste undoes in one step; new
            // items go on top and become the only selection.
            var before = Snap();
            foreach (var item in items)
            {
                _doc.Items.Add(item);
                AddView(item);
            }
            _selection.Clear();
            _selection.AddRange(items);
            Commit(before);
            SelectionChanged();
        }

        public void DeleteSelection()
        {
            EndEdit();
            if (_selection.Count == 0) return;
            var before = Snap();
            // Each deleted item leaves the document, the item layer and the view map together.
            foreach (var item in _selection)
            {
                _doc.Items.Remove(item);
                if (_views.TryGetValue(item, out var view)) _items.Children.Remove(view.Element);
                _views.Remove(item);
            }
            _selection.Clear();
            Commit(before);
            SelectionChanged();
        }

        public void Duplicate()
        {
            EndEdit();
            if (_selection.Count == 0) return;
            // 20 screen pixels expressed in world units; at zoom 0.5 the copies shift by 40 units.
            var offset = 20.0 / _zoom;
            // Cloned in document order so the copies keep their relative stacking; AddItems then
            // selects them and records one undo step.
            var copies = _doc.Items.Where(_selection.Contains).Select(i => i.CloneItem()).ToList();
            foreach (var copy in copies) copy.Move(offset, offset);
            AddItems(copies);
        }

        public void BringToFront() => Reorder(toFront: true);
        public void SendToBack() => Reorder(toFront: false);

        /// <summary>
        /// A stable partition: selected and other items each keep their relative order. A full
        /// rebuild is needed because child order is the z-order; the snapshot is taken before the
        /// list changes.
        /// </summary>
        private void Reorder(bool toFront)
        {
            EndEdit();
            if (_selection.Count == 0) return;
            var before = Snap();
            var selected = _doc.Items.Where(_selection.Contains).ToList();
            var others = _doc.Items.Where(i => !_selection.Contains(i)).ToList();
            _doc.Items = toFront ? others.Concat(selected).ToList() : selected.Concat(others).ToList();
            Rebuild();
            Commit(before);
        }

        /// <summary>Tile the selection (or the whole board) in neat rows, tallest items first.</summary>
        public void Arrange()
        {
            EndEdit();
            // A selection of one item, or none, arranges the whole board instead.
            var items = _selection.Count > 1 ? _doc.Items.Where(_selection.Contains).ToList() : _doc.Items.ToList();
            // With fewer than two items nothing moves and no undo step is recorded.
            if (items.Count < 2) return;
            var before = Snap();
            var origin = BoundsOf(items).TopLeft;
            var area = items.Sum(i => i.Bounds.Width * i.Bounds.Height);
            var maxWidth = Math.Max(Math.Sqrt(area) * 1.3, items.Max(i => i.Bounds.Width));
            var gap = Math.Max(4, Math.Sqrt(area / items.Count) * 0.03);
            double x = 0, y = 0, rowHeight = 0;
            foreach (var item in items.OrderByDescending(i => i.Bounds.Height))
            {
                var b = item.Bounds;
                if (x > 0 && x + b.Width > maxWidth) { x = 0; y += rowHeight + gap; rowHeight = 0; }
                // Moves the item so its top-left lands at origin + (x, y), whatever its previous
                // position.
                item.Move(origin.X + x - b.X, origin.Y + y - b.Y);
                x += b.Width + gap;
                rowHeight = Math.Max(rowHeight, b.Height);
            }
            RefreshViews(items);
            Commit(before);
            UpdateAdorners();
        }

        public void RecolorSelectedStrokes(Color color)
        {
            // Only strokes are recolored; other selected items are ignored, and no strokes means
            // no undo entry.
            var strokes = _selection.OfType<StrokeItem>().ToList();
            if (strokes.Count == 0) return;
            var before = Snap();
            // Stored as #RRGGBB; transparency lives in the stroke's separate Opacity.
            foreach (var stroke in strokes) stroke.Color = ToHex(color);
            RefreshViews(strokes);
            Commit(before);
        }

        public void SetNoteColor(string hex)
        {
            // Only notes in the selection change; no notes means no undo entry.
            var notes = _selection.OfType<NoteItem>().ToList();
            if (notes.Count == 0) return;
            var before = Snap();
            foreach (var note in notes) note.Color = hex;
            RefreshViews(notes);
            Commit(before);
        }

        // ------------------------------------------------------------------
        // Note font/size/bold/text-color (for the Format toolbar).
        // ------------------------------------------------------------------
        private IList<NoteItem> NotesInSelection() => _selection.OfType<NoteItem>().ToList();

        /// <summary>
        /// Shared path for format changes: end the edit, snapshot, mutate each selected note,
        /// refresh, commit; no selected notes means no undo step.
        /// </summary>
        private void ModifyNote(Action<NoteItem> mutate)
        {
            EndEdit();
            var notes = NotesInSelection();
            if (notes.Count == 0) return;
            var before = Snap();
            foreach (var note in notes) mutate(note);
            RefreshViews(notes);
            Commit(before);
        }

        /// <summary>
        /// Multiplicative: 16 × 1.15 = 18.4, and 1/1.15 brings it back to 16.
        /// </summary>
        public void ScaleNoteText(double factor) => ModifyNote(n => n.FontSize *= factor);

        public void ToggleNoteBold()
        {
            // If every selected note is bold, all become regular; otherwise all become bold.
            var allBold = NotesInSelection().All(n => n.Bold);
            ModifyNote(n => n.Bold = !allBold);
        }

        /// <summary>
        /// "Segoe UI" is stored as null and any other family name verbatim; AddNoteAt does the
        /// same.
        /// </summary>
        public void SetNoteFont(string family) => ModifyNote(n => n.FontFamily = family == "Segoe UI" ? null : family);

        public void SetNoteTextColor(string hex) => ModifyNote(n => n.TextColor = hex);

        /// <summary>
        /// Drops alpha; (229,57,53) gives "#E53935".
        /// </summary>
        public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // ------------------------------------------------------------------
        // Creating items.
        // ------------------------------------------------------------------
        public void AddNoteAt(Point? screen, string text = "")
        {
            // Sizes are divided by the zoom so a new note looks the same on screen at any zoom.
            // With NoteFontSize 16 and zoom 2: font 8, width 16 × 14 / 2 = 112, height 20.8 world
            // units, which is 224 × 41.6 px on screen. The point becomes the note's top-left
            // corner.
            var world = ScreenToWorld(screen ?? ViewCenter);
            var font = NoteFontSize / _zoom;
            var note = new NoteItem
            {
                X = world.X,
                Y = world.Y,
                W = NoteFontSize * 14 / _zoom,
                H = font * 2.6,
                FontSize = font,
                Text = text ?? "",
                Color = NoteColor,
                TextColor = NoteTextColor,
                FontFamily = NoteFontFamily == "Segoe UI" ? null : NoteFontFamily
            };
            AddItems(new BoardItem[] { note });
            // A blank note opens straight into editing as new, so EndEdit removes it if it is left
            // empty.
            if (string.IsNullOrEmpty(text)) BeginEdit(note, isNew: true);
        }

        /// <summary>
        /// Defaults for new notes and strokes; font size and stroke widths are screen values,
        /// converted to world units when an item is created.
        /// </summary>
        public double NoteFontSize { get; set; } = 16;
        public string NoteFontFamily { get; set; } = "Segoe UI";
        public string NoteColor { get; set; } = "#FFF59D";
        public string NoteTextColor { get; set; } = "#222222";
        public Color PenColor { get; set; } = Color.FromRgb(0xE5, 0x39, 0x35);
        public Color HighlighterColor { get; set; } = Color.FromRgb(0xFD, 0xD8, 0x35);
        public double PenWidth { get; set; } = 3;
        public double HighlighterWidth { get; set; } = 18;

        // ------------------------------------------------------------------
        // Note editing.
        // ------------------------------------------------------------------
        public void BeginEdit(NoteItem note, bool isNew = false)
        {
            // Ends any other edit first; only an item whose view is a NoteItemView can be edited,
            // otherwise nothing happens.
            EndEdit();
            if (!_views.TryGetValue(note, out var view) || !(view is NoteItemView nv)) return;
            _editingView = nv;
            _editIsNew = isNew;
            // Snapshot taken before any typing, so one undo step covers the whole edit.
            _editSnapshot = Snap();
            _editOriginalText = note.Text;
            SetSelection(note);
            var editor = nv.BeginEdit();
            // Focus and caret are set now if the editor is already loaded, otherwise once it
            // loads, so typing can start at the end of the text either way.
            editor.Loaded += (s, e) => { editor.Focus(); editor.CaretIndex = editor.Text.Length; };
            if (editor.IsLoaded) { editor.Focus(); editor.CaretIndex = editor.Text.Length; }
            UpdateAdorners();
        }

        public void EndEdit()
        {
            if (_editingView == null) return;
            var view = _editingView;
            // The field is cleared before view.EndEdit, so any nested EndEdit call stops at the
            // guard.
            _editingView = null;
            view.EndEdit();

            var note = (NoteItem)view.Item;
            // A new note left blank is removed entirely, and the undo entry AddItems pushed for it
            // is discarded.
            if (string.IsNullOrWhiteSpace(note.Text) && _editIsNew)
            {
                _doc.Items.Remove(note);
                _items.Children.Remove(view.Element);
                _views.Remove(note);
                _selection.Remove(note);
                _undo.DiscardLast();
            }
            else if (note.Text != _editOriginalText)
            {
                // A brand-new note is already on the undo stack; an existing one gets its pre-edit snapshot.
                if (_editIsNew) MarkDirty();
                else Commit(_editSnapshot);
            }
            // Focus returns to the board so its shortcuts work again.
            Focus();
            UpdateAdorners();
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Image interchange (clipboard and drop).
        // ------------------------------------------------------------------
        /// <summary>Adds images side by side from a screen point (or the view centre). Returns how many were added.</summary>
        public int AddImages(IEnumerable<byte[]> images, Point? screen)
        {
            // Images are placed left to right from the point with top edges aligned and a 10-unit
            // gap, sized by their pixel dimensions in world units whatever the zoom. Widths 200
            // and 300 starting at x = 0 put the second image at x = 210.
            var world = ScreenToWorld(screen ?? ViewCenter);
            var items = new List<BoardItem>();
            var x = world.X;
            foreach (var bytes in images)
            {
                var id = _images.Add(bytes);
                var source = _images.Get(id);
                // Bytes the store cannot turn into a bitmap add no item.
                if (source == null) continue;
                var image = new ImageItem { ImageId = id, X = x, Y = world.Y, W = source.PixelWidth, H = source.PixelHeight };
                items.Add(image);
                x += image.W + 10;
            }
            AddItems(items);
            // Zero means nothing was added and AddItems recorded nothing; Paste uses this to fall
            // through to other formats.
            return items.Count;
        }

        /// <summary>Reads image files from disk and adds them. Unreadable files are skipped silently.</summary>
        public int AddImageFiles(IEnumerable<string> paths, Point? screen)
        {
            var images = new List<byte[]>();
            // Only paths with a listed image extension are read; any read failure drops that file.
            foreach (var path in paths.Where(IsImagePath))
            {
                try { images.Add(System.IO.File.ReadAllBytes(path)); }
                catch { /* unreadable */ }
            }
            return AddImages(images, screen);
        }

        private static bool IsImagePath(string path) => ImageExtensions.Contains(System.IO.Path.GetExtension(path ?? "").ToLowerInvariant());

        // Paste/drop targets the mouse position when the pointer is over the board, otherwise the centre.
        private Point? PastePoint => _cursorScreen.HasValue && IsMouseOver ? _cursorScreen : null;

        public void Copy()
        {
            EndEdit();
            if (_selection.Count == 0) return;
            // Copied in document order so pasting keeps the stacking.
            var items = _doc.Items.Where(_selection.Contains).ToList();

            var data = new DataObject();
            data.SetData(ItemsClipboardFormat, BoardFile.ItemsToXml(items));

            // A single image is also offered as a plain image so it can be pasted elsewhere.
            if (items.Count == 1 && items[0] is ImageItem single && _images.Get(single.ImageId) != null)
                data.SetImage(_images.Get(single.ImageId));

            // Note texts are joined by blank lines; with no notes, or only empty ones, no text is
            // offered.
            var text = string.Join(Environment.NewLine + Environment.NewLine, items.OfType<NoteItem>().Select(n => n.Text));
            if (text.Length > 0) data.SetText(text);

            // The copy flag asks the clipboard to keep the data after this application exits.
            SetClipboardData(data);
        }

        /// <summary>Copies the current selection (or the whole board) as a flattened PNG.</summary>
        public bool CopyAsImage()
        {
            // With nothing selected the whole board is rendered; false is returned for an empty
            // board or a clipboard that stays busy.
            var image = RenderToBitmap(selectionOnly: true, withBackground: true);
            if (image == null) return false;
            var data = new DataObject();
            data.SetImage(image);
            // The "PNG" stream is offered next to the generic bitmap; Paste reads this same format
            // first when images come back.
            data.SetData("PNG", new MemoryStream(ImageStore.EncodePng(image)));
            return SetClipboardData(data);
        }

        private static bool SetClipboardData(DataObject data)
        {
            // The clipboard may briefly be held by another process; a few short retries turn an
            // intermittent "Requested Clipboard operation did not succeed" into reliable behavior.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true);
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
            return false;
        }

        public void Paste()
        {
            EndEdit();
            IDataObject data;
            // If the clipboard cannot be read, paste does nothing.
            try { data = Clipboard.GetDataObject(); } catch { return; }
            if (data == null) return;
            var target = PastePoint;

            // Formats are tried in order: board items, PNG, file list, bitmap (falling back to
            // text), then plain text. A branch whose format is present but adds nothing lets the
            // following branches run.
            if (data.GetDataPresent(ItemsClipboardFormat)
                && data.GetData(ItemsClipboardFormat) is string xml)
            {
                // With a pointer target, the group's top-left lands on it; otherwise the group is
                // centred on the view. Bounds (50,50,100,40) with centre anchor (500,300) become
                // anchor (450,280), so every item moves by (400,230).
                var copies = BoardFile.ItemsFromXml(xml).Select(i => i.CloneItem()).ToList();
                var bounds = BoundsOf(copies);
                var anchor = ScreenToWorld(target ?? ViewCenter);
                if (target == null) anchor = new Point(anchor.X - bounds.Width / 2, anchor.Y - bounds.Height / 2);
                foreach (var item in copies)
                    item.Move(anchor.X - bounds.X, anchor.Y - bounds.Y);
                AddItems(copies);
            }
            else if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png
                     && AddImages(new[] { png.ToArray() }, target) > 0)
            { /* handled */ }
            else if (data.GetDataPresent(DataFormats.FileDrop)
                     && data.GetData(DataFormats.FileDrop) is string[] files
                     && AddImageFiles(files, target) > 0)
            { /* handled */ }
            else if (data.GetDataPresent(DataFormats.Bitmap))
            {
                BitmapSource image = null;
                try { image = Clipboard.GetImage(); } catch { }
                image = ImageStore.FixClipboardAlpha(image);
                if (image != null && AddImages(new[] { ImageStore.EncodePng(image) }, target) > 0) { /* handled */ }
                else if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string pasted
                         && pasted.Trim().Length > 0)
                    AddNoteAt(target, pasted.Trim());
            }
            else if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string text
                     && text.Trim().Length > 0)
                AddNoteAt(target, text.Trim());
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // Only file and bitmap drags are accepted; text drags are refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            // A drop position is always known, so dropped content goes to the drop point, never
            // the view centre.
            var point = e.GetPosition(this);
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                // If any dropped file is a board file, only the first such file goes to the host
                // and no images are added, even if image files came with it.
                var boardFile = files.FirstOrDefault(f => string.Equals(System.IO.Path.GetExtension(f), ".rboard", StringComparison.OrdinalIgnoreCase));
                if (boardFile != null)
                {
                    BoardFileDropped?.Invoke(this, boardFile);    // a board the host can open
                    return;
                }
                AddImageFiles(files, point);
            }
            else if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource image)
                AddImages(new[] { ImageStore.EncodePng(ImageStore.FixClipboardAlpha(image)) }, point);
            e.Handled = true;
        }

        // ------------------------------------------------------------------
        // Hit testing.
        // ------------------------------------------------------------------
        private BoardItem HitItem(Point worldPoint)
        {
            // A little world tolerance so thin pen strokes and small notes are easy to grab.
            var tolerance = 3.0 / _zoom;
            // Scans from the end because later items draw on top, so the topmost hit wins.
            for (var i = _doc.Items.Count - 1; i >= 0; i--)
            {
                if (_doc.Items[i].HitTest(worldPoint, tolerance)) return _doc.Items[i];
            }
            return null;
        }

        private int CornerHit(Point screen)
        {
            // Returns the index into Corners, or -1. Conditions match when handles are drawn, so
            // no invisible handle can be grabbed.
            if (_selection.Count == 0 || _tool != BoardTool.Select || _editingView != null) return -1;
            var bounds = WorldToScreen(BoundsOf(_selection));
            if (bounds.IsEmpty) return -1;
            var corners = Corners(bounds);
            for (var i = 0; i < 4; i++)
                if (Math.Abs(corners[i].X - screen.X) <= HandleRadius && Math.Abs(corners[i].Y - screen.Y) <= HandleRadius) return i;
            return -1;
        }

        // ------------------------------------------------------------------
        // Mouse.
        // ------------------------------------------------------------------
        private void BeginGesture(Gesture gesture, Point screen)
        {
            // Capturing the mouse keeps moves and the release coming even outside the control;
            // _changed restarts false for each gesture.
            _gesture = gesture;
            _lastScreen = screen;
            _lastWorld = ScreenToWorld(screen);
            _changed = false;
            CaptureMouse();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks inside the note editor are left to its text box.
            if (IsEditorEvent(e.OriginalSource as DependencyObject)) return;

            var p = e.GetPosition(this);
            var world = ScreenToWorld(p);
            // Stored for adorner drawing and paste placement.
            _cursorScreen = p;

            // Middle button or Space+drag: pan, regardless of tool.
            if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && _spaceHeld))
            {
                EndEdit();
                Focus();
                BeginGesture(Gesture.Pan, p);
                Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }

            // Right click selects what is under the pointer (so context menus act on it).
            if (e.ChangedButton == MouseButton.Right)
            {
                EndEdit();
                Focus();
                var item = HitItem(world);
                if (item != null && !_selection.Contains(item)) SetSelection(item);
                return;
            }

            if (e.ChangedButton != MouseButton.Left) return;
            EndEdit();
            Focus();
            e.Handled = true;

            // Select is the default branch, so any tool without its own case behaves as Select.
            switch (_tool)
            {
                case BoardTool.Pen:
                case BoardTool.Highlighter:
                {
                    var highlighter = _tool == BoardTool.Highlighter;
                    // The snapshot is taken before the stroke joins the document, so one undo
                    // removes the whole stroke.
                    _gestureSnapshot = Snap();
                    _drawing = new StrokeItem
                    {
                        Color = ToHex(highlighter ? HighlighterColor : PenColor),
                        Thickness = (highlighter ? HighlighterWidth : PenWidth) / _zoom,
                        Opacity = highlighter ? 0.45 : 1,
                        Points = new List<Point> { world }
                    };
                    _doc.Items.Add(_drawing);
                    AddView(_drawing);
                    BeginGesture(Gesture.Draw, p);
                    break;
                }
                case BoardTool.Eraser:
                    _gestureSnapshot = Snap();
                    BeginGesture(Gesture.Erase, p);
                    // Erases at the press point at once, so a click without movement also erases.
                    EraseAt(world);
                    break;
                case BoardTool.Note:
                    // The tool returns to Select before the note is placed; AddNoteAt then opens
                    // it for editing.
                    Tool = BoardTool.Select;     // one note per click is plenty
                    AddNoteAt(p);
                    break;
                default:
                    // Resize handles take priority over any item under the pointer.
                    var corner = CornerHit(p);
                    if (corner >= 0)
                    {
                        var bounds = BoundsOf(_selection);
                        // Resizing pivots on the diagonal opposite corner. _grabDistance runs from
                        // that corner to the press point, floored at 1e-6 so the ratio in
                        // OnMouseMove never divides by zero.
                        _originWorld = Corners(bounds)[(corner + 2) % 4];     // resize about the opposite corner
                        _grabDistance = Math.Max((world - _originWorld).Length, 1e-6);
                        _scaleApplied = 1;
                        _gestureSnapshot = Snap();
                        BeginGesture(Gesture.Resize, p);
                        break;
                    }
                    // Shift and Ctrl both toggle membership instead of replacing the selection.
                    var shift = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
                    var hit = HitItem(world);
                    if (hit != null)
                    {
                        if (shift)
                        {
                            if (_selection.Contains(hit))
                            {
                                _selection.Remove(hit);
                                SelectionChanged();
                                // Removing an item ends the press without starting a move.
                                break;
                            }
                            _selection.Add(hit);
                            SelectionChanged();
                        }
                        else if (!_selection.Contains(hit)) SetSelection(hit);

                        // A double-click on a note without modifiers opens it for editing instead
                        // of moving it.
                        if (e.ClickCount == 2 && hit is NoteItem note && !shift)
                        {
                            BeginEdit(note);
                            break;
                        }
                        // The snapshot comes now, so one undo reverts the whole drag.
                        _gestureSnapshot = Snap();
                        BeginGesture(Gesture.Move, p);
                    }
                    else
                    {
                        // On empty space a plain press clears the selection. A double-click fits
                        // the whole board. Otherwise a marquee starts, and with a modifier it
                        // keeps the previous selection.
                        if (!shift) ClearSelection();
                        if (e.ClickCount == 2) { Fit(selectionFirst: false); break; }
                        _marqueeStart = p;
                        _marqueePrior = shift ? _selection.ToList() : new List<BoardItem>();
                        BeginGesture(Gesture.Marquee, p);
                    }
                    break;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = e.GetPosition(this);
            var world = ScreenToWorld(p);
            _cursorScreen = p;

            switch (_gesture)
            {
                case Gesture.Pan:
                    // Pan follows the pointer in screen pixels, whatever the zoom.
                    _pan += p - _lastScreen;
                    UpdateTransform();
                    break;

                case Gesture.Move:
                {
                    // Deltas are in world units from the previous event, so items stay under the
                    // pointer at any zoom.
                    var dx = world.X - _lastWorld.X;
                    var dy = world.Y - _lastWorld.Y;
                    if (dx != 0 || dy != 0)
                    {
                        foreach (var item in _selection) item.Move(dx, dy);
                        RefreshViews(_selection);
                        _changed = true;
                        UpdateAdorners();
                    }
                    break;
                }
                case Gesture.Resize:
                {
                    // raw is the scale relative to the gesture start, and factor divides out what
                    // was already applied, because Scale acts on the already-scaled items. With
                    // grab distance 100: moving to 150 gives factor 1.5; then to 120 gives 1.2 /
                    // 1.5 = 0.8, a net 1.2. The 0.01 floor stops the selection collapsing to
                    // nothing.
                    var raw = Math.Max((world - _originWorld).Length / _grabDistance, 0.01);
                    var factor = raw / _scaleApplied;
                    _scaleApplied = raw;
                    foreach (var item in _selection) item.Scale(_originWorld, factor);
                    RefreshViews(_selection);
                    _changed = true;
                    UpdateAdorners();
                    break;
                }
                case Gesture.Marquee:
                {
                    // Rebuilt from the prior selection on each move, so items the rectangle no
                    // longer touches drop out again; touching an item's bounds is enough.
                    var marquee = new Rect(ScreenToWorld(_marqueeStart), world);
                    _selection.Clear();
                    _selection.AddRange(_marqueePrior);
                    foreach (var item in _doc.Items)
                        if (!_selection.Contains(item) && marquee.IntersectsWith(item.Bounds)) _selection.Add(item);
                    UpdateAdorners();
                    break;
                }
                case Gesture.Draw:
                {
                    var last = _drawing.Points[_drawing.Points.Count - 1];
                    // At zoom 2 a new point must be at least 0.75 world units from the last one.
                    if ((world - last).Length * _zoom >= 1.5)     // skip noise below ~1.5 screen px
                    {
                        _drawing.Points.Add(world);
                        _views[_drawing].Update();
                    }
                    break;
                }
                case Gesture.Erase:
                    EraseAt(world);
                    UpdateAdorners();
                    break;
                // Idle: the cursor follows the resize handles, and the eraser ring follows the
                // pointer.
                default:
                    UpdateCursor(p);
                    if (_tool == BoardTool.Eraser) UpdateAdorners();
                    break;
            }

            // Updated on every move, including idle ones, so each gesture step measures from the
            // previous event.
            _lastScreen = p;
            _lastWorld = ScreenToWorld(p);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_gesture == Gesture.None) return;
            // A pan ends only on a middle or left release, so releasing another button mid-pan
            // keeps panning; any release ends every other gesture.
            if (_gesture != Gesture.Pan || e.ChangedButton == MouseButton.Middle
                || e.ChangedButton == MouseButton.Left)
            {
                EndGesture();
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Losing capture ends the gesture as a release would, so changes made so far are
            // committed.
            if (_gesture != Gesture.None) EndGesture();
        }

        private void EndGesture()
        {
            var before = _gestureSnapshot;
            var changed = _changed;
            var gesture = _gesture;
            // Cleared before releasing capture, so the LostMouseCapture event this raises finds no
            // gesture and does not end it twice.
            _gesture = Gesture.None;
            if (IsMouseCaptured) ReleaseMouseCapture();

            switch (gesture)
            {
                case Gesture.Move:
                case Gesture.Resize:
                case Gesture.Erase:
                    // A click without any effect leaves no undo step.
                    if (changed) Commit(before);
                    break;
                case Gesture.Draw:
                    // A stroke is always recorded, even a single-point one from a click.
                    Commit(before);
                    _drawing = null;
                    break;
                case Gesture.Marquee:
                    StatusChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
            _gestureSnapshot = null;
            UpdateCursor(_cursorScreen ?? new Point(-1, -1));
            UpdateAdorners();
        }

        private void EraseAt(Point worldPoint)
        {
            // 10 screen pixels in world units, matching the 20 px ring. Only strokes are erased.
            var tolerance = 10.0 / _zoom;
            // Collected into a list first so the document list is not modified while it is
            // enumerated; erased strokes also leave the selection.
            var doomed = _doc.Items.OfType<StrokeItem>().Where(s => s.HitTest(worldPoint, tolerance)).ToList();
            foreach (var stroke in doomed)
            {
                _doc.Items.Remove(stroke);
                _selection.Remove(stroke);
                if (_views.TryGetValue(stroke, out var view)) _items.Children.Remove(view.Element);
                _views.Remove(stroke);
                _changed = true;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Let a focused note's own text box scroll its content with the plain wheel; Ctrl+wheel always zooms.
            if (IsEditorEvent(e.OriginalSource as DependencyObject) && (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // One wheel notch (delta 120) scales by 1.15; two notches by 1.3225, and negative
            // deltas zoom out.
            ZoomAt(e.GetPosition(this), Math.Pow(1.15, e.Delta / 120.0));
            e.Handled = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Hides the eraser ring when the pointer leaves while idle.
            if (_gesture == Gesture.None && _tool == BoardTool.Eraser)
            {
                _cursorScreen = null;
                UpdateAdorners();
            }
        }

        // ------------------------------------------------------------------
        // Cursor and keyboard. HandleKeyDown returns false for keys it leaves to the host.
        // ------------------------------------------------------------------
        private void UpdateCursor(Point p)
        {
            // Holding Space shows the hand cursor whatever the tool.
            if (_spaceHeld) { Cursor = Cursors.Hand; return; }
            switch (_tool)
            {
                case BoardTool.Pen:
                case BoardTool.Highlighter: Cursor = Cursors.Pen; break;
                case BoardTool.Eraser: Cursor = Cursors.None; break;   // the adorner ring is the indicator
                case BoardTool.Note: Cursor = Cursors.IBeam; break;
                default:
                    switch (CornerHit(p))
                    {
                        case 0: case 2: Cursor = Cursors.SizeNWSE; break;
                        case 1: case 3: Cursor = Cursors.SizeNESW; break;
                        default: Cursor = Cursors.Arrow; break;
                    }
                    break;
            }
        }

        public bool HandleKeyDown(KeyEventArgs e)
        {
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Alt combinations arrive as Key.System, so the real key is read from SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Editing notes: Escape or Ctrl+Enter commit. Everything else goes to the text box.
            if (_editingView != null)
            {
                // While editing, only Escape or Ctrl+Enter are consumed; every other key returns
                // false.
                if (key == Key.Escape || (key == Key.Enter && ctrl))
                {
                    EndEdit();
                    return true;
                }
                return false;
            }

            // Space hold == pan mode (only while the board has the keyboard).
            if (key == Key.Space)
            {
                // Key repeat while Space is held leaves the cursor alone.
                if (!_spaceHeld) { _spaceHeld = true; UpdateCursor(_cursorScreen ?? new Point(-1, -1)); }
                return true;
            }

            if (ctrl)
            {
                // Unlisted Ctrl combinations return false so the host can handle them.
                switch (key)
                {
                    case Key.Z: if (shift) Redo(); else Undo(); return true;
                    case Key.Y: Redo(); return true;
                    case Key.A: SelectAll(); return true;
                    case Key.C:
                        if (shift) CopyAsImage(); else Copy();
                        return true;
                    // Cut copies, then deletes the selection as an undoable step.
                    case Key.X: Copy(); DeleteSelection(); return true;
                    case Key.V: Paste(); return true;
                    case Key.D: Duplicate(); return true;
                    case Key.B: ToggleNoteBold(); return true;
                    // Ctrl+Shift+period grows and Ctrl+Shift+comma shrinks note text; without
                    // Shift the key is left to the host.
                    case Key.OemPeriod: if (shift) { ScaleNoteText(1.15); return true; } return false;
                    case Key.OemComma: if (shift) { ScaleNoteText(1 / 1.15); return true; } return false;
                    case Key.P: Arrange(); return true;
                    case Key.D0: case Key.NumPad0: ZoomActualSize(); return true;
                }
                return false;
            }

            switch (key)
            {
                case Key.Delete: case Key.Back: DeleteSelection(); return true;
                case Key.Escape:
                    // The first Escape returns to the Select tool; a second one clears the
                    // selection.
                    if (_tool != BoardTool.Select) Tool = BoardTool.Select;
                    else ClearSelection();
                    return true;
                case Key.V: Tool = BoardTool.Select; return true;
                case Key.P: Tool = BoardTool.Pen; return true;
                case Key.H: Tool = BoardTool.Highlighter; return true;
                case Key.E: Tool = BoardTool.Eraser; return true;
                case Key.N: Tool = BoardTool.Note; return true;
                case Key.F: case Key.Home: Fit(selectionFirst: true); return true;
                case Key.OemCloseBrackets: BringToFront(); return true;
                case Key.OemOpenBrackets: SendToBack(); return true;
                case Key.Enter:
                    if (_selection.Count == 1 && _selection[0] is NoteItem n) { BeginEdit(n); return true; }
                    return false;
                case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                    // Arrows nudge 1 screen pixel, or 10 with Shift.
                    Nudge(key, shift ? 10 : 1);
                    return true;
            }
            return false;
        }

        public void HandleKeyUp(KeyEventArgs e)
        {
            // Releasing Space leaves a running pan going until its button is released.
            if (e.Key == Key.Space && _spaceHeld)
            {
                _spaceHeld = false;
                UpdateCursor(_cursorScreen ?? new Point(-1, -1));
            }
        }

        private void Nudge(Key key, double screenPixels)
        {
            if (_selection.Count == 0) return;
            // Screen pixels become world units, so a nudge looks the same at any zoom: at zoom 0.5
            // one pixel is 2 units. Each press is its own undo step.
            var d = screenPixels / _zoom;
            var dx = key == Key.Right ? d : key == Key.Left ? -d : 0;
            var dy = key == Key.Down ? d : key == Key.Up ? -d : 0;
            var before = Snap();
            foreach (var item in _selection) item.Move(dx, dy);
            RefreshViews(_selection);
            Commit(before);
            UpdateAdorners();
        }

        // ------------------------------------------------------------------
        // Flattened bitmap (clipboard image, PNG export).
        // ------------------------------------------------------------------
        public BitmapSource RenderToBitmap(bool selectionOnly, bool withBackground)
        {
            EndEdit();
            // With nothing selected the whole board is rendered; an empty result returns null.
            var items = selectionOnly && _selection.Count > 0
                ? _doc.Items.Where(_selection.Contains).ToList()
                : _doc.Items.ToList();
            if (items.Count == 0) return null;

            var bounds = BoundsOf(items);
            // 2% of the larger side on each edge: 1000×400 bounds become 1040×440.
            var margin = Math.Max(bounds.Width, bounds.Height) * 0.02;
            bounds.Inflate(margin, margin);

            // Render at 2x at least, or at the native resolution of the most detailed image, so
            // pasted or exported images stay sharp.
            var scale = 2.0;
            foreach (var image in items.OfType<ImageItem>())
            {
                var source = _images.Get(image.ImageId);
                if (source != null && image.W > 0) scale = Math.Max(scale, source.PixelWidth / image.W);
            }
            scale = Math.Min(scale, 4);                                    // diminishing returns beyond 4x
            scale = Math.Min(scale, 8000 / Math.Max(bounds.Width, bounds.Height));   // stay within a sane texture/RAM budget
            // Floor so huge boards still render at a small scale.
            scale = Math.Max(scale, 0.05);

            // Clones shifted so the bounds' top-left sits at the origin are rendered, leaving the
            // live views and items untouched.
            var surface = new Canvas { Width = bounds.Width, Height = bounds.Height, Background = withBackground ? new SolidColorBrush(_canvasColor) : Brushes.Transparent };
            foreach (var item in items)
            {
                var copy = item.CloneItem();
                copy.Move(-bounds.X, -bounds.Y);
                surface.Children.Add(ItemView.Create(copy, _images).Element);
            }
            var size = new Size(bounds.Width, bounds.Height);
            // The surface is not in any visual tree, so it must be measured and arranged by hand
            // before rendering.
            surface.Measure(size);
            surface.Arrange(new Rect(size));
            surface.UpdateLayout();

            // DPI of 96 × scale keeps the bitmap's logical size equal to the world bounds while
            // adding pixels; Ceiling and the floor of 1 guarantee at least one pixel per side.
            // Freezing makes it immutable and shareable across threads.
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(bounds.Width * scale)), Math.Max(1, (int)Math.Ceiling(bounds.Height * scale)), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(surface);
            bitmap.Freeze();
            return bitmap;
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
        /// <summary>
        /// True only while a note is being edited and the event came from inside its editor.
        /// </summary>
        private bool IsEditorEvent(DependencyObject d) => _editingView != null && _editingView.Editor != null && IsDescendantOf(d, _editingView.Editor);

        // Walk the logical tree through Popups/controls, not just the visual tree.
        private static bool IsDescendantOf(DependencyObject d, DependencyObject ancestor)
        {
            // Climbs until it finds the ancestor by reference or runs out of parents.
            while (d != null)
            {
                if (ReferenceEquals(d, ancestor)) return true;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
    }
}
