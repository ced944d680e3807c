/*
 * Runs a modal WPF editor for a window's cell layout: a tree of LayoutNode splits held in a
 * WindowLayout, together with the four frame-side widths held on a working WindowSizes. The
 * constructor builds a toolbar, a drawn picture (GridCanvas) and a property panel, then selects
 * the first unsplit cell. Selection state (_mode, _shownArea, _shownLine, _shownSide) decides what
 * the panel shows and what the picture highlights. Pick sets that state and calls Rebuild. Every
 * change goes through Edit: it pushes an undo snapshot, applies the change, then calls Rebuild,
 * which stores the grid JSON on the sizes, redraws and refills the panel. OK writes the JSON a
 * final time and hands the working sizes back through Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;
using Orientation = System.Windows.Controls.Orientation;
using TormeTia.Revit.Services;
using DoorGeometry;
using WindowGeometry;

namespace Framing;

/// <summary>
/// The cell-based window: the window's outline measured edge to edge, cut into
/// a grid, each area of it a mullion-and-transom cell. Click a cell and say
/// what it is (frame, panel, glass, louver), whether it holds a sash and what
/// that sash is - a beginner draws a window as cells and sashes. Mullions,
/// transoms, the frame sides and each sash's frame can also be clicked and
/// their measurements typed.
/// </summary>
internal sealed partial class WindowGridDialog : Window
{
    /// <summary>
    /// Working sizes edited by this dialog; the caller only receives them through Result when OK is
    /// pressed.
    /// </summary>
    private readonly WindowSizes _sizes;
    /// <summary>
    /// Passed to WindowLayout2.ApplyParameters before every layout pass, both in the panel and in
    /// the picture.
    /// </summary>
    private readonly double _roughWidth;
    /// <summary>
    /// Not readonly because Undo swaps in a deserialized tree and Reset swaps in a fresh one-cell
    /// tree; any node references held elsewhere go stale when that happens.
    /// </summary>
    private WindowLayout _grid;
    private readonly GridCanvas _view;
    /// <summary>
    /// Each entry is the grid JSON, a newline, then the four frame widths (left, right, top,
    /// bottom) joined by commas in invariant culture.
    /// </summary>
    private readonly Stack<string> _undo = new Stack<string>();
    private readonly StackPanel _properties = new StackPanel
    {
        Margin = new Thickness(10, 0, 0, 0),
    };
    private readonly TextBlock _hint = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.DimGray,
        Margin = new Thickness(0, 6, 0, 0),
    };
    /// <summary>
    /// Appended to measurement labels, for example " (mm)" if the unit label is mm.
    /// </summary>
    private readonly string _unitSuffix = " (" + LengthUnits.UnitLabel(null) + ")";
    /// <summary>
    /// What the panel and the highlight show; the meaning of _shownArea depends on it.
    /// </summary>
    private GridMode _mode;
    /// <summary>
    /// In Cell and Sash mode this is the unsplit cell itself. In Line mode it is the split
    /// container whose children the line separates. Side mode just keeps whatever was there.
    /// </summary>
    private LayoutNode _shownArea;
    /// <summary>
    /// Index of the child that follows the picked line inside _shownArea; a line always has a child
    /// before it, so this is at least 1.
    /// </summary>
    private int _shownLine;
    /// <summary>
    /// 0 left, 1 right, 2 top, 3 bottom, matching FrameWidth, SetFrameWidth and the grid's side
    /// dimensions.
    /// </summary>
    private int _shownSide;

    public WindowSizes Result { get; private set; }

    private WindowGridDialog(WindowSizes sizes, double roughWidth)
    {
        // Round-tripping through ToData/FromData gives the dialog its own instance to edit, so
        // Cancel returns null without handing back any changes.
        _sizes = WindowSizes.FromData(sizes.ToData());
        _roughWidth = roughWidth;
        // Starts from the grid already stored on the sizes, or builds one from the plain row and
        // column sizes when there is none.
        _grid = _sizes.AdvancedGrid ?? WindowLayout.FromWindowSizes(_sizes);

        Title = "Fast Window (Beta) · Advanced grid";
        // Capped by the work area with a 60 px margin; for example, a 1000 px wide work area gives
        // 940 instead of 1100.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width - 60);
        Height = Math.Min(760, SystemParameters.WorkArea.Height - 60);
        MinWidth = 760;
        MinHeight = 520;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;

        // Focusable so that clicking it in Down can take keyboard focus away from a property text
        // box, which commits that box's value on focus loss.
        _view = new GridCanvas(this) { Focusable = true };

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var undo = Flat("Undo", "Undo the last change (Ctrl+Z)");
        var reset = Flat("One cell", "Start again from one fixed cell");
        undo.Click += (s, e) => Undo();
        reset.Click += (s, e) => Reset();
        toolbar.Children.Add(undo);
        toolbar.Children.Add(reset);
        toolbar.Children.Add(new TextBlock
        {
            Text = "Click a cell, a mullion / transom, a frame side or a sash · drag a mullion / transom to move it",
            Foreground = Brushes.Gray,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        });

        // Left column: toolbar on top, the picture filling the middle row, the hint text under it.
        var left = new Grid();
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.Children.Add(toolbar);
        var picture = new Border { BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1), Child = _view };
        Grid.SetRow(picture, 1);
        left.Children.Add(picture);
        Grid.SetRow(_hint, 2);
        left.Children.Add(_hint);

        var ok = new Button
        {
            Content = "OK",
            IsDefault = true,
            Padding = new Thickness(18, 5, 18, 5),
            FontWeight = FontWeights.SemiBold,
            Background = BlueBrush,
            Foreground = Brushes.White,
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += OnOk;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        // Right column: the scrolling property panel above the OK and Cancel buttons.
        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition());
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.Children.Add(new ScrollViewer
        {
            Content = _properties,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Grid.SetRow(buttons, 1);
        right.Children.Add(buttons);

        var layout = new Grid { Margin = new Thickness(12) };
        // The picture gets 1.6 parts of the width to the panel's 1 part, with the panel kept at
        // least 320 px wide.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star), MinWidth = 320 });
        layout.Children.Add(left);
        Grid.SetColumn(right, 1);
        layout.Children.Add(right);
        Content = layout;

        PreviewKeyDown += OnPreviewKeyDown;
        // Descendants().First with IsEmpty picks the first unsplit cell in tree order; that
        // selection fills the panel before the dialog first shows.
        Pick(GridMode.Cell, _grid.Root.Descendants().First(n => n.IsEmpty));
    }

    /// <summary>Lets the beginner work on the cell layout. Returns the edited
    /// sizes (with the grid stored on them), or null if cancelled.</summary>
    public static WindowSizes ShowGridDialog(Window owner, WindowSizes sizes, double roughWidth)
    {
        var window = new WindowGridDialog(sizes, roughWidth) { Owner = owner };
        // DialogResult becomes true only in OnOk, so Cancel, Escape or closing the window all
        // return null.
        return window.ShowDialog() == true ? window.Result : null;
    }

    // --- Undo -------------------------------------------------------------

    private void Checkpoint()
    {
        // Snapshots both the grid and the frame widths, because frame-side edits change _sizes
        // rather than the grid. Example entry: the JSON, then "\n60,60,80,60".
        _undo.Push(_grid.ToJson() + "\n" + string.Join(",",
            new[] { _sizes.FrameLeft, _sizes.FrameRight, _sizes.FrameTop, _sizes.FrameBottom }
                .Select(v => v.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// The order matters: the snapshot must come before the change so that Undo restores the state
    /// as it was before it. Rebuild after it keeps the JSON, the picture and the panel in step.
    /// </summary>
    private void Edit(Action change)
    {
        Checkpoint();
        change();
        Rebuild();
    }

    private void Undo()
    {
        // An empty stack makes Ctrl+Z and the Undo button do nothing.
        if (_undo.Count == 0) return;
        // parts[0] is the grid JSON and parts[1] the four frame widths, in the layout Checkpoint
        // writes.
        string[] parts = _undo.Pop().Split('\n');
        // An unreadable snapshot falls back to an empty layout rather than leaving the old grid in
        // place.
        _grid = WindowLayout.FromJson(parts[0]) ?? new WindowLayout();
        double[] frame = parts[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        _sizes.FrameLeft = frame[0];
        _sizes.FrameRight = frame[1];
        _sizes.FrameTop = frame[2];
        _sizes.FrameBottom = frame[3];
        // The restored tree is made of new node objects, so the old selection cannot be kept; the
        // first unsplit cell of the new tree is shown instead.
        Pick(GridMode.Cell, _grid.Root.Descendants().First(n => n.IsEmpty));
    }

    private void Reset()
    {
        // Goes through Edit so the reset can be undone; the side dimensions (Dimensions) carry
        // over into the one fixed cell.
        Edit(() => _grid = new WindowLayout { Root = new LayoutNode { CellKind = "FIX" }, Dimensions = _grid.Dimensions });
        // Selects the single root cell. This causes a second Rebuild after the one inside Edit.
        Pick(GridMode.Cell, _grid.Root);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Stores the final grid on the sizes so the returned object carries it.
        _sizes.Advanced = _grid.ToJson();
        Result = _sizes;
        DialogResult = true;
    }

    // --- Redraw -----------------------------------------------------------

    private void Rebuild()
    {
        // Keeps the serialized grid on _sizes current, because the picture's parts are built from
        // _sizes alone in OnRender.
        _sizes.Advanced = _grid.ToJson();
        // After a line removal or a split collapses nodes, the shown node may no longer be in the
        // tree; falling back to the first unsplit cell keeps the panel and the highlight pointing
        // at real nodes.
        if (_shownArea != null && !_grid.Root.Descendants().Contains(_shownArea))
        {
            // the shown area went away when its split was removed
            _mode = GridMode.Cell;
            _shownArea = _grid.Root.Descendants().First(n => n.IsEmpty);
        }
        _view.InvalidateVisual();
        ShowProperties();
    }

    /// <summary>
    /// The single way to change the selection. The index is stored only for the mode it belongs to,
    /// so the other index keeps its last value.
    /// </summary>
    private void Pick(GridMode mode, LayoutNode node, int index = 0)
    {
        _mode = mode;
        _shownArea = node;
        if (mode == GridMode.Line) _shownLine = index;
        if (mode == GridMode.Side) _shownSide = index;
        Rebuild();
    }

    private void ShowProperties()
    {
        _properties.Children.Clear();
        // Lays out positions from the current sizes first, so the cell rectangles and lines
        // collected next match what is drawn.
        WindowLayout2.ApplyParameters(_sizes, _roughWidth);
        List<WindowLayout2.CellRect> areas;
        List<CellSpec> lines;
        // areas are the placed cell rectangles; lines are the mullions and transoms, each giving
        // its container (Root) and the index of the child after it (Span).
        WindowLayout2.CollectGridCells(_grid, out areas, out lines);

        switch (_mode)
        {
            default:
                break;
            case GridMode.Cell:
                // Matches by reference. If the cell is not found the rect is null and ShowArea
                // leaves the size detail empty.
                ShowArea(areas.FirstOrDefault(a => ReferenceEquals(a.Cell, _shownArea)));
                break;
            case GridMode.Line:
                // Finds the line by container and child index. ShowLine draws nothing if that pair
                // no longer exists.
                ShowLine(lines.FirstOrDefault(l => ReferenceEquals(l.Root, _shownArea) && l.Span == _shownLine));
                break;
            case GridMode.Side:
                ShowFrame();
                break;
            case GridMode.Sash:
                ShowSash();
                break;
        }
    }

    // --- Panels -----------------------------------------------------------

    private void ShowArea(WindowLayout2.CellRect rect)
    {
        LayoutNode area = _shownArea;
        // Shows the placed size as width x height, taken from the rectangle's edge differences and
        // rounded to whole millimetres.
        Section("Cell", rect == null ? "" : LengthUnits.FormatMillimetres(rect.Right.Value - rect.Left.Value, "0") + " x "
                                            + LengthUnits.FormatMillimetres(rect.Bottom.Value - rect.Top.Value, "0"));

        // FindNode returns the cell's container here, and null for the root, which has no siblings
        // to share a size with.
        LayoutNode parent = _grid.FindNode(area);
        if (parent != null)
        {
            // A "V" container lays its parts side by side, so a cell's own size is a width; in an
            // "H" container it is a height.
            string axis = parent.Orientation == "V" ? "Width in its row" : "Height in its column";
            // An empty Size means an equal share of what is left. Emptying the box applies 0,
            // which is stored as null; 812.34 is stored as "812.3".
            _properties.Children.Add(Measure(axis + ", centre to centre" + _unitSuffix + " (empty: an equal share)",
                String.IsNullOrEmpty(area.Size) ? "" : LengthUnits.FormatLength(Double.Parse(area.Size, CultureInfo.InvariantCulture)),
                v => Edit(() => area.Size = v == 0 ? null : v.ToString("0.#", CultureInfo.InvariantCulture)), allowEmpty: true));
        }
        // The part count is read only when Columns or Rows is clicked; SplitArea checks that it
        // lies between 2 and 12.
        var splitInto = new TextBox { Text = "2", Width = 40, Padding = new Thickness(3, 2, 3, 2),
                                      VerticalContentAlignment = VerticalAlignment.Center };
        var splitRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        splitRow.Children.Add(new TextBlock { Text = "Split into", VerticalAlignment = VerticalAlignment.Center,
                                              Margin = new Thickness(0, 0, 6, 0) });
        splitRow.Children.Add(splitInto);
        var columns = Flat("Columns", "Split this cell side by side (mullions)");
        var rows = Flat("Rows", "Split this cell one over another (transoms)");
        columns.Margin = rows.Margin = new Thickness(6, 0, 0, 0);
        columns.Click += (s, e) => SplitArea(area, "V", splitInto.Text);
        rows.Click += (s, e) => SplitArea(area, "H", splitInto.Text);
        splitRow.Children.Add(columns);
        splitRow.Children.Add(rows);
        _properties.Children.Add(splitRow);

        if (parent != null)
        {
            // Clears every sibling's Size so that all parts of the container split the length
            // equally.
            var even = Flat(parent.Orientation == "V" ? "Equal widths in this row" : "Equal heights in this column",
                            "Every part of this split an equal share");
            even.Margin = new Thickness(0, 6, 0, 0);
            even.HorizontalAlignment = HorizontalAlignment.Left;
            even.Click += (s, e) => Edit(() => parent.Children.ForEach(p => p.Size = null));
            _properties.Children.Add(even);
        }

        Section("Kind");
        var kinds = new WrapPanel();
        // TypeCodes and GridDesignLabels are read by the same index, so entry i of each describes
        // the same kind.
        for (int i = 0; i < WindowLayout2.TypeCodes.Length; i++)
        {
            string kind = WindowLayout2.TypeCodes[i];
            string label = WindowLayout2.GridDesignLabels[i];
            var card = new StackPanel { Width = 64 };
            ImageSource picture = KindPicture(kind);
            if (picture != null)
                card.Children.Add(new Image { Source = picture, Width = 56, Height = 56, Stretch = Stretch.Uniform });
            card.Children.Add(new TextBlock { Text = label, FontSize = 10, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

            // The current kind gets a blue, thicker border and a tinted background.
            bool current = area.CellKindOrDefault == kind;
            var border = new Border
            {
                Child = card,
                Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 4, 4),
                CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = label,
                BorderBrush = current ? BlueBrush : Brushes.Gainsboro,
                BorderThickness = new Thickness(current ? 2 : 1),
                Background = current ? new SolidColorBrush(Color.FromRgb(232, 241, 255)) : Brushes.White,
            };
            // Each card sets the cell's kind through Edit, which refills the panel so the
            // highlight moves.
            border.MouseLeftButtonUp += (s, e) => Edit(() => area.CellKind = kind);
            kinds.Children.Add(border);
        }
        _properties.Children.Add(kinds);

        Section("Infill");
        var fills = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string fill in new[] { "Glass", "Solid", "Empty" })
        {
            // IsChecked is set before the Checked handler is attached, so building the panel does
            // not itself start an Edit.
            var radio = new RadioButton
            {
                Content = fill,
                IsChecked = area.FillKindOrGlass == fill,
                Margin = new Thickness(0, 0, 14, 0),
                GroupName = "infill",
            };
            // Glass is the default and is stored as null; only Solid or Empty is written.
            radio.Checked += (s, e) => Edit(() => area.FillKind = fill == "Glass" ? null : fill);
            fills.Children.Add(radio);
        }
        _properties.Children.Add(fills);

        // Glazing bar counts are offered only for glass cells. Other fills keep whatever counts
        // they already had.
        if (area.FillKindOrGlass == "Glass")
            _properties.Children.Add(Pair(
                NumberField("Glazing bars standing", area.BorderX, n => Edit(() => area.BorderX = n)),
                NumberField("Glazing bars lying", area.BorderY, n => Edit(() => area.BorderY = n))));

        // Fixed and louver cells have no sash, so they get no sash button.
        if (HoldsSash(area))
        {
            var sash = Flat("Its sash…", "The sash's width, thickness and handle");
            sash.Margin = new Thickness(0, 8, 0, 0);
            sash.HorizontalAlignment = HorizontalAlignment.Left;
            sash.Click += (s, e) => Pick(GridMode.Sash, area);
            _properties.Children.Add(sash);
        }

        var every = Flat("Kind, infill and bars to every cell", "Every cell of the window like this one");
        every.Margin = new Thickness(0, 12, 0, 0);
        every.HorizontalAlignment = HorizontalAlignment.Left;
        every.Click += (s, e) => Edit(() =>
        {
            // Copies kind, infill and bar counts onto every other unsplit cell; sizes and sash
            // settings stay as they are.
            foreach (LayoutNode other in _grid.Root.Descendants().Where(n => n.IsEmpty && !ReferenceEquals(n, area)))
            {
                other.CellKind = area.CellKind;
                other.FillKind = area.FillKind;
                other.BorderX = area.BorderX;
                other.BorderY = area.BorderY;
            }
        });
        _properties.Children.Add(every);
    }

    private void ShowLine(CellSpec line)
    {
        if (line == null) return;
        LayoutNode parent = _shownArea;
        // The line's own width and depth are stored on the child that follows it, not on the
        // container.
        LayoutNode child = parent.Children[_shownLine];
        // IsFixed marks a vertical line here, a mullion, which the drag code also moves along x.
        bool mullion = line.IsFixed;
        Section(mullion ? "Mullion" : "Transom", "");
        // An empty box stores 0, which makes the line use the window-wide mullion width named in
        // the label.
        _properties.Children.Add(Measure("Width" + _unitSuffix + " (empty: the window's, " + LengthUnits.FormatLength(_sizes.MullionWidth) + ")",
                                         child.LineWidth > 0 ? LengthUnits.FormatLength(child.LineWidth) : "", v => Edit(() => child.LineWidth = v), allowEmpty: true));
        _properties.Children.Add(Measure("Depth across the wall" + _unitSuffix + " (empty: the frame's, " + LengthUnits.FormatLength(_sizes.FrameDepth) + ")",
                                         child.LineDepth > 0 ? LengthUnits.FormatLength(child.LineDepth) : "", v => Edit(() => child.LineDepth = v), allowEmpty: true));

        var remove = Flat("Remove this line", "The two cells on its sides become one");
        var even = Flat(mullion ? "Equal widths" : "Equal heights", "Every part of this split an equal share");
        var everyWidth = Flat("Width and depth to every line", "Every mullion and transom like this one");
        foreach (var button in new[] { remove, even, everyWidth })
        {
            button.Margin = new Thickness(0, 8, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            _properties.Children.Add(button);
        }
        // Reads _shownLine when clicked; that is the line shown, because any reselection rebuilds
        // this panel.
        remove.Click += (s, e) => RemoveLine(parent, _shownLine);
        even.Click += (s, e) => Edit(() => parent.Children.ForEach(p => p.Size = null));
        everyWidth.Click += (s, e) => Edit(() =>
        {
            // Every split container's children after the first carry a line before them, so
            // Skip(1) reaches each mullion and transom once.
            foreach (LayoutNode container in _grid.Root.Descendants().Where(n => !n.IsEmpty))
                foreach (LayoutNode l in container.Children.Skip(1))
                {
                    l.LineWidth = child.LineWidth;
                    l.LineDepth = child.LineDepth;
                }
        });
        _properties.Children.Add(Flat("Drag it in the picture to move it (5 mm steps)."));
    }

    private void ShowFrame()
    {
        // Side indices in the order FrameWidth and SetFrameWidth use.
        int[] sides = { 0, 1, 2, 3 };
        string[] titles = { "Frame, left side", "Frame, right side", "Frame, top", "Frame, bottom" };
        Section(titles[_shownSide], "");
        // Width cannot be left empty: a frame side always has its own width, and SetFrameWidth
        // raises it to at least 10.
        _properties.Children.Add(Measure("Width" + _unitSuffix, LengthUnits.FormatLength(FrameWidth(_shownSide)), v => Edit(() => SetFrameWidth(_shownSide, v)), allowEmpty: false));
        // Depth is per side on the grid; 0 means the window's frame depth.
        double depth = _grid.GetDimension(_shownSide);
        _properties.Children.Add(Measure("Depth across the wall" + _unitSuffix + " (empty: the window's thickness, " + LengthUnits.FormatLength(_sizes.FrameDepth) + ")",
                                         depth > 0 ? LengthUnits.FormatLength(depth) : "", v => Edit(() => _grid.SetDimension(_shownSide, v)), allowEmpty: true));
        var even = Flat("Width and depth to every side", "The four sides like this one");
        even.Margin = new Thickness(0, 10, 0, 0);
        even.HorizontalAlignment = HorizontalAlignment.Left;
        // Copies the side index now, so the button acts on the side this panel was built for.
        int side = _shownSide;
        even.Click += (s, e) => Edit(() =>
        {
            // Reads the shown side's width and depth and writes both to all four sides, the shown
            // one included.
            double width = FrameWidth(side);
            double depthEvery = _grid.GetDimension(side);
            foreach (int other in sides)
            {
                SetFrameWidth(other, width);
                _grid.SetDimension(other, depthEvery);
            }
        });
        _properties.Children.Add(even);
    }

    private void ShowSash()
    {
        LayoutNode area = _shownArea;
        // A kind code missing from TypeCodes gives -1, clamped to 0, so the first label is shown
        // rather than an index error.
        Section("Sash", WindowLayout2.GridDesignLabels[Math.Max(0, Array.IndexOf(WindowLayout2.TypeCodes, area.CellKindOrDefault))]);
        _properties.Children.Add(Measure("Sash frame width" + _unitSuffix + " (empty: the window's, " + LengthUnits.FormatLength(_sizes.SashWidth) + ")",
                                         area.SashWidth > 0 ? LengthUnits.FormatLength(area.SashWidth) : "",
                                         v => Edit(() => area.SashWidth = v), allowEmpty: true));
        // The thickness value is stored in the node's StileWidth; 0 means the window's sash
        // thickness.
        _properties.Children.Add(Measure("Sash thickness" + _unitSuffix + " (empty: the window's, " + LengthUnits.FormatLength(_sizes.SashThickness) + ")",
                                         area.StileWidth > 0 ? LengthUnits.FormatLength(area.StileWidth) : "",
                                         v => Edit(() => area.StileWidth = v), allowEmpty: true));
        var handle = new ComboBox
        {
            ItemsSource = new[] { "As the window (" + (_sizes.Handle ? "yes" : "no") + ")", "No handle", "A handle" },
            SelectedIndex = Math.Max(0, Math.Min(2, area.Height)),
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Each change runs an Edit, which rebuilds this panel with a new combo box showing the
        // stored choice.
        handle.SelectionChanged += (s, e) => Edit(() => area.Height = handle.SelectedIndex);
        _properties.Children.Add(Pair("Handle", handle));

        var every = Flat("To every sash", "Every sash of the window like this one");
        var cell = Flat("Its cell…", "The cell's kind, infill and bars");
        foreach (var button in new[] { every, cell })
        {
            button.Margin = new Thickness(0, 10, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            _properties.Children.Add(button);
        }
        every.Click += (s, e) => Edit(() =>
        {
            // Copies sash width, thickness and handle choice onto every other unsplit cell,
            // including cells whose kind holds no sash.
            foreach (LayoutNode other in _grid.Root.Descendants().Where(n => n.IsEmpty && !ReferenceEquals(n, area)))
            {
                other.SashWidth = area.SashWidth;
                other.StileWidth = area.StileWidth;
                other.Height = area.Height;
            }
        });
        cell.Click += (s, e) => Pick(GridMode.Cell, area);
    }

    // --- Commands ---------------------------------------------------------

    private void SplitArea(LayoutNode area, string axis, string parts)
    {
        // Rejects non-numbers and counts outside 2 to 12 with a hint and changes nothing.
        if (!int.TryParse(parts, out int n) || n < 2 || n > 12)
        {
            _hint.Text = "Split into 2 to 12 parts.";
            return;
        }
        Edit(() =>
        {
            LayoutNode parent = _grid.FindNode(area);
            // Each part starts from the cell's own settings through CopyFrom, so kind, infill and
            // sash settings carry over.
            List<LayoutNode> split = Enumerable.Range(0, n).Select(i =>
            {
                var part = new LayoutNode();
                part.CopyFrom(area);
                return part;
            }).ToList();
            // When the container already runs in the requested direction, the parts go beside
            // their siblings instead of nesting a new container; for example a 900 sized cell cut
            // in 3 gives three "300" parts.
            if (parent != null && parent.Orientation == axis)
            {
                // Splitting again along the same direction puts the new parts into
                // the same container and shares the cell's size out among them.
                if (!string.IsNullOrEmpty(area.Size)
                    && double.TryParse(area.Size, NumberStyles.Float, CultureInfo.InvariantCulture, out double total))
                    split.ForEach(p => p.Size = (total / n).ToString("0.#", CultureInfo.InvariantCulture));
                // The line that stood before the split cell now stands before its first part, so
                // that line's width and depth move to split[0].
                split[0].LineWidth = area.LineWidth;
                split[0].LineDepth = area.LineDepth;
                // The parts take the cell's place in the same order, so the lines after them keep
                // their positions.
                int index = parent.Children.IndexOf(area);
                parent.Children.RemoveAt(index);
                parent.Children.InsertRange(index, split);
                _shownArea = split[0];
            }
            else
            {
                // Otherwise the cell itself becomes a container. Its Size is kept so it holds its
                // place in its own parent, but its own cell settings are cleared because only its
                // parts are cells now.
                area.Orientation = axis;
                area.Children = split;
                area.CellKind = area.FillKind = null;
                area.BorderX = area.BorderY = area.Height = 0;
                area.SashWidth = area.StileWidth = 0;
                _shownArea = split[0];
            }
            // Shows the first new part as a cell; the Rebuild at the end of Edit fills the panel
            // for it.
            _mode = GridMode.Cell;
        });
        _hint.Text = "Split into " + n + " " + (axis == "V" ? "columns" : "rows") + ". Click a cell to set it; drag a line to move it.";
    }

    private void RemoveLine(LayoutNode parent, int i)
    {
        // Line i separates child i-1 from child i. Only two unsplit cells can merge, because the
        // merged cell has to take over a single set of cell settings.
        LayoutNode left = parent.Children[i - 1];
        LayoutNode right = parent.Children[i];
        if (!left.IsEmpty || !right.IsEmpty)
        {
            _hint.Text = "A side of this line is split itself: remove the lines inside it first.";
            return;
        }
        Edit(() =>
        {
            double s1 = 0, s2 = 0;
            // The merged cell keeps a size only if both parts had one, for example "400" and "500"
            // give "900"; otherwise it takes an equal share. The non-short-circuit & runs both
            // parses.
            bool both = double.TryParse(left.Size, NumberStyles.Float, CultureInfo.InvariantCulture, out s1)
                      & double.TryParse(right.Size, NumberStyles.Float, CultureInfo.InvariantCulture, out s2);
            left.Size = both ? (s1 + s2).ToString("0.#", CultureInfo.InvariantCulture) : null;
            // Removing the right-hand child also drops the line settings stored on it; the left
            // child keeps the line that precedes it.
            parent.Children.RemoveAt(i);
            // A container left with one part is folded into that part, taking its direction,
            // children and settings, so no one-part split remains in the tree.
            if (parent.Children.Count == 1)
            {
                LayoutNode only = parent.Children[0];
                parent.Orientation = only.Orientation;
                parent.Children = only.Children;
                parent.CopyFrom(only);
                // The folded container is now the cell to show, since the old left node is no
                // longer in the tree.
                left = parent;
            }
            _mode = GridMode.Cell;
            _shownArea = left;
        });
        _hint.Text = "Line removed: the two cells are one.";
    }

    // --- Sizes shared with the main window --------------------------------

    private double FrameWidth(int side)
    {
        // Any index other than 0, 1 or 2 reads the bottom width.
        switch (side)
        {
            case 0: return _sizes.FrameLeft;
            case 1: return _sizes.FrameRight;
            case 2: return _sizes.FrameTop;
            default: return _sizes.FrameBottom;
        }
    }

    private void SetFrameWidth(int side, double width)
    {
        // Widths under 10 are raised to 10; for example 5 becomes 10.
        width = Math.Max(10, width);
        if (side == 0) _sizes.FrameLeft = width;
        else if (side == 1) _sizes.FrameRight = width;
        else if (side == 2) _sizes.FrameTop = width;
        else _sizes.FrameBottom = width;
        // The clear opening follows the frame; for example RoughWidth 1200 with 60 on each side
        // gives Width 1080.
        _sizes.Width = _sizes.RoughWidth - _sizes.FrameLeft - _sizes.FrameRight;
        _sizes.Height = _sizes.RoughHeight - _sizes.FrameTop - _sizes.FrameBottom;
    }

    private static bool HoldsSash(LayoutNode area)
    {
        // Every kind except fixed (FIX) and louver (LV) counts as holding a sash, both for the
        // panel button and for the sash band in HitTest.
        return area.CellKindOrDefault != "FIX" && area.CellKindOrDefault != "LV";
    }

    // --- Small controls ---------------------------------------------------

    private void Section(string title, string detail)
    {
        _properties.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        if (!String.IsNullOrEmpty(detail))
            _properties.Children.Add(new TextBlock { Text = detail, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 4) });
    }

    /// <summary>
    /// Smaller heading that splits one panel into groups, such as Kind and Infill.
    /// </summary>
    private void Section(string heading)
    {
        _properties.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
    }

    /// <summary>
    /// Grey wrapped note text, used for hints inside the panel.
    /// </summary>
    private static TextBlock Flat(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Brushes.Gray,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
    }

    /// <summary>
    /// Plain button with a tooltip, used for every command button in the dialog.
    /// </summary>
    private static Button Flat(string content, string tip)
    {
        return new Button
        {
            Content = content,
            ToolTip = tip,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 0),
        };
    }

    /// <summary>
    /// Two fields side by side in equal columns.
    /// </summary>
    private static FrameworkElement Pair(FrameworkElement left, FrameworkElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        left.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Label above its input.
    /// </summary>
    private static FrameworkElement Pair(string label, FrameworkElement input)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 2) });
        stack.Children.Add(input);
        return stack;
    }

    /// <summary>
    /// Text box for a length. apply receives 0 when the box is emptied and emptying is allowed,
    /// otherwise a positive parsed length.
    /// </summary>
    private FrameworkElement Measure(string label, string value, System.Action<double> apply, bool allowEmpty = true)
    {
        var box = new TextBox
        {
            Text = value,
            Padding = new Thickness(3, 2, 3, 2),
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Runs on Enter and on focus loss. value is updated after each apply, so the second
        // trigger for the same text does nothing.
        void Commit()
        {
            if (box.Text == value) return;
            // A blank box means "use the default"; callers treat 0 that way.
            if (string.IsNullOrWhiteSpace(box.Text) && allowEmpty)
            {
                value = box.Text;
                apply(0);
                return;
            }
            // Unparsable or non-positive text leaves the model unchanged and only sets the hint;
            // the box keeps the typed text.
            if (!LengthUnits.TryParseLength(box.Text, out double number) || number <= 0)
            {
                _hint.Text = "Type a length in " + LengthUnits.UnitDescription() + (allowEmpty ? ", or leave it empty." : ".");
                return;
            }
            value = box.Text;
            apply(number);
        }
        box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(); };
        box.LostKeyboardFocus += (s, e) => Commit();
        return Pair(label, box);
    }

    private FrameworkElement NumberField(string label, int value, System.Action<int> apply)
    {
        var box = new TextBox
        {
            Text = value.ToString(CultureInfo.InvariantCulture),
            Padding = new Thickness(3, 2, 3, 2),
            Width = 60,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Same commit pattern as Measure, limited to whole numbers from 0 to 20.
        void Commit()
        {
            if (box.Text == value.ToString(CultureInfo.InvariantCulture)) return;
            if (int.TryParse(box.Text, out int number) && number >= 0 && number <= 20)
            {
                value = number;
                apply(number);
            }
            else
                _hint.Text = "Glazing bars: 0 to 20.";
        }
        box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(); };
        box.LostKeyboardFocus += (s, e) => Commit();
        return Pair(label, box);
    }

    /// <summary>
    /// Frozen brushes and pens cannot change, so WPF can share these static ones across every
    /// dialog instance and render them without change tracking.
    /// </summary>
    private static T Freeze<T>(T value) where T : Freezable
    {
        value.Freeze();
        return value;
    }

    private static readonly Brush BlueBrush = Freeze(new SolidColorBrush(Color.FromRgb(30, 110, 230)));
    /// <summary>
    /// Semi-transparent blue (alpha 70) laid over the selected cell, line or side.
    /// </summary>
    private static readonly Brush BlueTint = Freeze(new SolidColorBrush(Color.FromArgb(70, 30, 110, 230)));
    private static readonly Brush Scene = Freeze(new SolidColorBrush(Color.FromRgb(225, 225, 225)));
    private static readonly Brush FrameBrush = Freeze(new SolidColorBrush(Color.FromRgb(196, 160, 116)));
    private static readonly Brush PanelBrush = Freeze(new SolidColorBrush(Color.FromRgb(214, 184, 140)));
    private static readonly Brush GlassBrush = Freeze(new SolidColorBrush(Color.FromRgb(190, 224, 245)));
    private static readonly Brush LouverBrush = Freeze(new SolidColorBrush(Color.FromRgb(150, 150, 150)));
    private static readonly Brush OtherBrush = Freeze(new SolidColorBrush(Color.FromRgb(70, 75, 85)));
    private static readonly Pen Outline = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(60, 60, 60)), 0.8));
    private static readonly Pen Crosshatch = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(90, 90, 90)), 0.8) { DashStyle = DashStyles.Dash });
    private static readonly Pen Selection = Freeze(new Pen(BlueBrush, 2.2));
    /// <summary>
    /// Kind pictures cached by kind code, shared by every dialog instance and never cleared.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Pictures = new Dictionary<string, ImageSource>();

    /// <summary>A small picture of one cell of the kind: its outline and opening lines (z drawn up), made once.</summary>
    private static ImageSource KindPicture(string kind)
    {
        if (Pictures.TryGetValue(kind, out ImageSource cached)) return cached;
        // A single-cell window, 600 by 600, of the given kind, laid out by the same code as the
        // real window.
        var cell = new WindowSizes { Width = 600, Height = 600, RoughWidth = 600, RoughHeight = 600, Rows = 1, RowColumns = "1", Cells = kind };
        WindowLayout2.ApplyParameters(cell, 200);
        var group = new GeometryGroup();
        foreach (WindowLayout2.CellRect area in WindowLayout2.BuildCells(cell))
            group.Children.Add(new RectangleGeometry(new Rect(new Point(area.Left.Value, -area.Bottom.Value), new Point(area.Right.Value, -area.Top.Value))));
        WindowLayout2.BuildOpeningLines(cell, out List<double[]> lines, out _);
        foreach (double[] line in lines)
            group.Children.Add(new LineGeometry(new Point(line[0], -line[1]), new Point(line[2], -line[3])));
        // The 14-unit stroke is wide relative to the 600-unit cell, so the lines stay visible once
        // the image is shrunk to 56 px.
        var picture = new DrawingImage(new GeometryDrawing(GlassBrush, Freeze(new Pen(OtherBrush, 14)), group));
        picture.Freeze();
        return Pictures[kind] = picture;
    }

    // --- Keyboard ---------------------------------------------------------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+Z. It is left alone while a text box has the key, so the box keeps its
        // own text undo.
        if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control && !(e.OriginalSource is TextBox))
        {
            Undo();
            e.Handled = true;
        }
    }

    // --- The picture ------------------------------------------------------

    private enum GridMode { None, Cell, Line, Side, Sash }

    private sealed class GridCanvas : FrameworkElement
    {
        private readonly WindowGridDialog _owner;
        /// <summary>
        /// Pixels per layout unit, plus the screen position of the layout origin (the bottom centre
        /// of the rough opening); all are set in OnRender and read back to turn clicks into layout
        /// units.
        /// </summary>
        private double _scale = 1, _sx, _sy;
        /// <summary>
        /// The line being dragged, or null when no drag is in progress.
        /// </summary>
        private CellSpec _dragging;
        /// <summary>
        /// Pointer position along the drag axis, in layout units, when the drag started.
        /// </summary>
        private double _value;
        /// <summary>
        /// Sizes of the dragged line's container parts as they were at mouse-down, so each move is
        /// measured from the start rather than adding up.
        /// </summary>
        private double[] _original;

        public GridCanvas(WindowGridDialog owner)
        {
            _owner = owner;
            ClipToBounds = true;
            MouseLeftButtonDown += Down;
            MouseMove += Move;
            MouseLeftButtonUp += Up;
        }

        /// <summary>The picture is regenerated and read back here so a click is
        /// matched against what is on screen, whatever the grid.</summary>
        private List<CellSpec> Primitives()
        {
            // Rebuilt on demand so the line found at mouse-down belongs to the current grid.
            WindowLayout2.ApplyParameters(_owner._sizes, _owner._roughWidth);
            List<WindowLayout2.CellRect> areas;
            List<CellSpec> lines;
            WindowLayout2.CollectGridCells(_owner._grid, out areas, out lines);
            return lines;
        }

        /// <summary>Click order across the canvas: a mullion or transom, a frame
        /// side, then a sash, then a cell.</summary>
        private void HitTest(double x, double y)
        {
            WindowSizes s = _owner._sizes;
            WindowLayout2.ApplyParameters(s, _owner._roughWidth);
            List<WindowLayout2.CellRect> areas;
            List<CellSpec> lines;
            WindowLayout2.CollectGridCells(_owner._grid, out areas, out lines);
            // A 4 px slack around thin lines, in layout units; at scale 0.5 it is 8.
            double tolerance = 4 / _scale;
            // Layout x runs from -half to half around the centre; y runs from 0 at the bottom to
            // the rough height.
            double half = s.RoughWidth / 2;
            double height = s.RoughHeight;

            // Lines are tested first, so a click on a thin mullion or transom wins over the cells
            // it borders.
            foreach (CellSpec line in lines)
            {
                if (x >= line.LeftSide.Value - tolerance && x <= line.RightSide.Value + tolerance
                    && y >= line.TopSide.Value - tolerance && y <= line.BottomSide.Value + tolerance)
                {
                    _owner.Pick(GridMode.Line, line.Root, line.Span);
                    return;
                }
            }

            if (x >= -half && x <= half && y >= 0 && y <= height)
            {
                // Left and right are tested before top and bottom, so corner clicks pick a side.
                // -1 means the click is inside the frame.
                int side = x < -half + s.FrameLeft ? 0 : x > half - s.FrameRight ? 1 : y > height - s.FrameTop ? 2 : y < s.FrameBottom ? 3 : -1;
                if (side >= 0)
                {
                    // Passes the current shown node unchanged; Side mode only uses the side index.
                    _owner.Pick(GridMode.Side, _owner._shownArea, side);
                    return;
                }
            }

            foreach (WindowLayout2.CellRect area in areas)
            {
                if (x >= area.Left.Value && x <= area.Right.Value && y >= area.Top.Value && y <= area.Bottom.Value)
                {
                    // The cell's own sash width, or the window's when the cell has none.
                    double band = area.Cell.SashWidth > 0 ? area.Cell.SashWidth : s.SashWidth;
                    // A click within that band of any cell edge picks the sash; for example with a
                    // 60 band, a click 30 from the left edge selects the sash, and deeper in
                    // selects the cell.
                    bool onBand = HoldsSash(area.Cell) && (x - area.Left.Value < band || area.Right.Value - x < band
                                                        || y - area.Top.Value < band || area.Bottom.Value - y < band);
                    _owner.Pick(onBand ? GridMode.Sash : GridMode.Cell, area.Cell);
                    return;
                }
            }
        }

        private Point ToScreen(double x, double y)
        {
            // Flips y so that layout up is screen up.
            return new Point(_sx + x * _scale, _sy - y * _scale);
        }

        private void Draw(DrawingContext dc, Brush fill, Pen pen, double x1, double y1, double x2, double y2)
        {
            // Corners may come in any order; the min/max pairs make a proper screen rectangle.
            dc.DrawRectangle(fill, pen, new Rect(ToScreen(Math.Min(x1, x2), Math.Max(y1, y2)), ToScreen(Math.Max(x1, x2), Math.Min(y1, y2))));
        }

        private void Down(object sender, MouseButtonEventArgs e)
        {
            // Taking focus makes an open text box lose it, which commits its value before the
            // click is handled.
            Focus();
            Point p = e.GetPosition(this);
            double x = (p.X - _sx) / _scale;
            double y = (_sy - p.Y) / _scale;
            // Picks first; a drag starts only if that pick landed on a line.
            HitTest(x, y);

            if (_owner._mode == GridMode.Line && _dragging == null)
            {
                CellSpec hit = Primitives().FirstOrDefault(l => ReferenceEquals(l.Root, _owner._shownArea) && l.Span == _owner._shownLine);
                if (hit != null)
                {
                    _dragging = hit;
                    // A mullion moves along x and a transom along y, so only that coordinate is
                    // recorded.
                    _value = hit.IsFixed ? x : y;
                    _original = (double[])hit.Sizes.Clone();
                    // One snapshot for the whole drag, so a single undo reverts it, since Move
                    // writes sizes without Edit.
                    _owner.Checkpoint();
                    CaptureMouse();
                }
            }
        }

        /// <summary>Moves a mullion or transom in 5 mm steps; only the two parts
        /// beside it change.</summary>
        private void Move(object sender, MouseEventArgs e)
        {
            if (_dragging == null) return;
            Point p = e.GetPosition(this);
            double x = (p.X - _sx) / _scale;
            double y = (_sy - p.Y) / _scale;
            // For a transom, moving the pointer down makes this positive, which grows the part
            // before the line, so the part before a transom is the one above it.
            double along = _dragging.IsFixed ? x - _value : _value - y;
            // Snaps to 5-unit steps; for example 13 gives 15. Math.Round rounds halves to even, so
            // 12.5 gives 10.
            double snapped = Math.Round(along / 5) * 5;

            int at = _dragging.Span;
            int count = _original.Length;
            // Only the two parts beside the line change: the one before grows by the step and the
            // one after shrinks by the same amount.
            double before = _original[at - 1] + snapped;
            double after = _original[at] - snapped;
            // A move that would leave either part under 60 is ignored, so the last accepted
            // position stays.
            if (before < 60 || after < 60) return;

            // Writes explicit sizes for all parts but the last, taken from the snapshot apart from
            // the two neighbours.
            for (int i = 0; i < count - 1; i++)
            {
                double size = i == at - 1 ? before : i == at ? after : _original[i];
                _dragging.Root.Children[i].Size = size.ToString("0.#", CultureInfo.InvariantCulture);
            }
            // The last part is left without a size so it takes what remains of the container.
            _dragging.Root.Children[count - 1].Size = null;
            // Updates the stored JSON directly, without Edit, so the picture can redraw while the
            // mouse is still down; the hint shows the two neighbouring sizes.
            _owner._sizes.Advanced = _owner._grid.ToJson();
            _owner._hint.Text = LengthUnits.FormatMillimetres(before, "0") + " | " + LengthUnits.FormatMillimetres(after, "0");
            InvalidateVisual();
        }

        private void Up(object sender, MouseButtonEventArgs e)
        {
            if (_dragging == null) return;
            _dragging = null;
            ReleaseMouseCapture();
            // A full Rebuild only at release refreshes the panel once for the new sizes.
            _owner.Rebuild();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            WindowSizes s = _owner._sizes;
            double half = s.RoughWidth / 2;
            double height = s.RoughHeight;
            // Nothing is drawn for a zero or negative rough size, and the scale and origin keep
            // their last values.
            if (half <= 0 || height <= 0) return;

            // Fits the rough opening plus 150 of scene on every side into the canvas less 60 px.
            // For example, 800x600 px with a 1200x1500 opening gives min(740/1500, 540/1800) =
            // 0.3.
            _scale = Math.Min((ActualWidth - 60) / (2 * half + 300),
                              (ActualHeight - 60) / (height + 300));
            _sx = ActualWidth / 2;
            // Places layout y = 0 half the opening's height below the canvas centre, so the
            // opening sits centred vertically.
            _sy = ActualHeight / 2 + height / 2 * _scale;

            WindowLayout2.ApplyParameters(s, _owner._roughWidth);
            // Glass lines and trim are left out; the parts' X and Z extents are drawn as screen x
            // and y.
            List<DoorFamilyBuilder.DoorBox> cuts = WindowLayout2.BuildWindowParts(s).Where(c => c.Kind != "GlassLine" && c.Kind != "Trim").ToList();
            List<double[]> closedLines;
            List<WindowLayout2.CellRect> areas;
            List<CellSpec> lines;
            List<double[]> openLines;
            WindowLayout2.BuildOpeningLines(s, out closedLines, out openLines);
            WindowLayout2.CollectGridCells(_owner._grid, out areas, out lines);
            Draw(dc, Scene, null, -half - 150, -150, half + 150, height + 150);

            Draw(dc, Brushes.White, Outline, -half, 0, half, height);
            // Glass is drawn first and frame pieces near last, so frames overlap the infill they
            // surround.
            foreach (DoorFamilyBuilder.DoorBox part in cuts.OrderBy(c => c.Kind == "Glass" ? 0 : c.Kind == "Louver" ? 1 : c.Kind == "Panel" ? 2 : c.Kind == "Frame" ? 3 : 4))
            {
                Brush brush = part.Kind == "Frame" ? FrameBrush : part.Kind == "Panel" ? PanelBrush : part.Kind == "Glass" ? GlassBrush : part.Kind == "Louver" ? LouverBrush : OtherBrush;
                Draw(dc, brush, Outline, part.MinX.Value, part.MinZ.Value, part.MaxX.Value, part.MaxZ.Value);
            }
            // Dashed lines drawn from BuildOpeningLines' first list.
            foreach (double[] line in closedLines)
                dc.DrawLine(Crosshatch, ToScreen(line[0], line[1]), ToScreen(line[2], line[3]));

            switch (_owner._mode)
            {
                default:
                    break;
                case GridMode.Cell:
                case GridMode.Sash:
                    // The selected cell's placed rectangle; if it is gone nothing is highlighted.
                    WindowLayout2.CellRect shown = areas.FirstOrDefault(a => ReferenceEquals(a.Cell, _owner._shownArea));
                    if (shown == null) break;
                    if (_owner._mode == GridMode.Cell)
                    {
                        Draw(dc, BlueTint, Selection, shown.Left.Value, shown.Top.Value, shown.Right.Value, shown.Bottom.Value);
                        break;
                    }
                    // A sash is shown as two outlines, the cell edge and the same edge inset by
                    // the sash width, so the band that selects it is visible.
                    double inset = shown.Cell.SashWidth > 0 ? shown.Cell.SashWidth : s.SashWidth;
                    Draw(dc, null, Selection, shown.Left.Value, shown.Top.Value, shown.Right.Value, shown.Bottom.Value);
                    Draw(dc, null, Selection, shown.Left.Value + inset, shown.Top.Value + inset, shown.Right.Value - inset, shown.Bottom.Value - inset);
                    break;
                case GridMode.Line:
                    CellSpec picked = lines.FirstOrDefault(l => ReferenceEquals(l.Root, _owner._shownArea) && l.Span == _owner._shownLine);
                    if (picked != null) Draw(dc, BlueTint, Selection, picked.LeftSide.Value, picked.TopSide.Value, picked.RightSide.Value, picked.BottomSide.Value);
                    break;
                case GridMode.Side:
                    // Inner frame edges; the top and bottom highlights run only between the left
                    // and right sides, which in turn span the full height, matching the corner
                    // rule in HitTest.
                    double x = -half + s.FrameLeft;
                    double y = 0;
                    double fright = half - s.FrameRight;
                    double top = height - s.FrameTop;
                    double bottom = s.FrameBottom;
                    switch (_owner._shownSide)
                    {
                        case 0:
                            Draw(dc, BlueTint, Selection, -half, y, x, height); break;
                        case 1:
                            Draw(dc, BlueTint, Selection, fright, y, half, height); break;
                        case 2:
                            Draw(dc, BlueTint, Selection, x, top, fright, height); break;
                        default:
                            Draw(dc, BlueTint, Selection, x, y, fright, bottom); break;
                    }
                    break;
            }
        }
    }
}
