using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Accounts;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Framing
{
    internal sealed partial class OpeningWindow
    {
        /// <summary>
        /// The form, built in code: four tabs (1. Opening, 2. Window, 3. Frame, 4. Extras) over the
        /// two drawings (the elevation, and the plan or vertical section), then the buttons and the status line.
        /// </summary>
        private OpeningWindow()
        {
            Title = "Fast Window";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            ShowInTaskbar = false;
            // LoadSizes replaces this with the wall thickness in mm, and SetWindow receives it;
            // 200 stands until a window is loaded.
            Tolerance = 200d;
            _advanced = "";
            _unitSuffix = LengthUnits.CurrentSuffix();
            _rowHeightBoxes = new List<TextBox>();
            _rowColumnBoxes = new List<TextBox>();
            _itemWidthBoxes = new List<TextBox>();
            _rowArrangements = new List<UniformGrid>();

            // The defaults are millimetre values shown in the current length unit.
            _rw = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(1200d));
            _rh = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(1400d));
            _sill = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(900d));
            _left = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(60d));
            _right = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(60d));
            _top = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(60d));
            _bottom = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(60d));
            _openingText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
            _openingErr = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
            _selected = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            _load = new Button { Content = "Load from the scan", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0) };
            var sameFrame = new Button { Content = "Same on all sides", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6, 0, 0, 0) };
            var opening = CreateSection();
            opening.Children.Add(WithButton(_selected, _load));
            opening.Children.Add(Emphasize(DialogHelpers.CreateLabeledRow("Rough width" + _unitSuffix, _rw)));
            opening.Children.Add(Emphasize(DialogHelpers.CreateLabeledRow("Rough height" + _unitSuffix, _rh)));
            opening.Children.Add(DialogHelpers.CreateLabeledRow("Sill" + _unitSuffix, _sill));
            opening.Children.Add(WithButton(DialogHelpers.CreateLabeledRow("Frame left" + _unitSuffix, _left), sameFrame));
            opening.Children.Add(DialogHelpers.CreateLabeledRow("Frame right" + _unitSuffix, _right));
            opening.Children.Add(DialogHelpers.CreateLabeledRow("Frame top" + _unitSuffix, _top));
            opening.Children.Add(DialogHelpers.CreateLabeledRow("Frame bottom" + _unitSuffix, _bottom));
            opening.Children.Add(_openingText);
            opening.Children.Add(_openingErr);

            // The kinds are the first column of each catalog row. LoadSizes finds a kind by its
            // "(Kind)" ending.
            _type = new ComboBox { ItemsSource = WindowLayout2.TypeCatalog.Select(entry => entry[0]).ToList(), SelectedIndex = 0 };
            _name = DialogHelpers.CreateTextBox("");
            var nameReset = new Button { Content = "↺", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Suggest a name again" };
            _rowCount = DialogHelpers.CreateTextBox("1");
            _columns = DialogHelpers.CreateTextBox("");
            _rowPanel = new StackPanel();
            _advancedBtn = new Button { Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            _simpleBtn = new Button { Content = "Back to the simple grid", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            _advancedNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
            _swing = new RadioButton { Content = "Swing", IsChecked = true, Margin = new Thickness(0, 0, 12, 0) };
            _slide = new RadioButton { Content = "Slide" };
            var modes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            modes.Children.Add(_swing);
            modes.Children.Add(_slide);
            var window = CreateSection();
            window.Children.Add(Emphasize(DialogHelpers.CreateLabeledRow("Kind", _type)));
            window.Children.Add(WithButton(DialogHelpers.CreateLabeledRow("Name", _name), nameReset));
            window.Children.Add(DialogHelpers.CreateLabeledRow("Sashes", modes));
            window.Children.Add(SideBySide(DialogHelpers.CreateLabeledRow("Rows", _rowCount), DialogHelpers.CreateLabeledRow("Columns (all)", _columns)));
            window.Children.Add(_rowPanel);
            window.Children.Add(_advancedBtn);
            window.Children.Add(_simpleBtn);
            window.Children.Add(_advancedNote);

            _depth = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(80d));
            _frame = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(0d));
            _mullion = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(60d));
            _sash = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(55d));
            _sashThickness = DialogHelpers.CreateTextBox(LengthUnits.FormatLength(55d));
            // Index 1 is Center. LoadSizes maps Front to 0, Back to 2 and anything else to 1.
            _anchor = new ComboBox { ItemsSource = new[] { "Front", "Center", "Back" }, SelectedIndex = 1 };
            _handle = new CheckBox { Content = "Handles", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
            var frame = CreateSection();
            frame.Children.Add(DialogHelpers.CreateLabeledRow("Frame depth" + _unitSuffix, _depth));
            frame.Children.Add(DialogHelpers.CreateLabeledRow("In the wall", _anchor));
            frame.Children.Add(DialogHelpers.CreateLabeledRow("Offset" + _unitSuffix, _frame));
            frame.Children.Add(DialogHelpers.CreateLabeledRow("Mullion width" + _unitSuffix, _mullion));
            frame.Children.Add(DialogHelpers.CreateLabeledRow("Sash width" + _unitSuffix, _sash));
            frame.Children.Add(DialogHelpers.CreateLabeledRow("Sash thickness" + _unitSuffix, _sashThickness));
            frame.Children.Add(_handle);

            _sillOut = new CheckBox { Content = "Outer sill" };
            _sillIn = new CheckBox { Content = "Inner sill" };
            _hood = new CheckBox { Content = "Hood" };
            // The three values follow the order Projection, Thickness, Extension, which is the
            // order of the labels at 537.
            _outBoxes = LengthBoxes(50d, 30d, 30d);
            _inBoxes = LengthBoxes(30d, 25d, 20d);
            _hoodBoxes = LengthBoxes(80d, 40d, 50d);
            var extras = CreateSection();
            foreach (var (check, boxes) in new[] { (_sillOut, _outBoxes), (_sillIn, _inBoxes), (_hood, _hoodBoxes) })
            {
                extras.Children.Add(check);
                var names = new[] { "Projection", "Thickness", "Extension" };
                for (var i = 0; i < 3; i++)
                {
                    extras.Children.Add(DialogHelpers.CreateLabeledRow("   " + names[i] + _unitSuffix, boxes[i]));
                    // The extras boxes get OnValueChanged here because they are not in the list of
                    // boxes at 588.
                    boxes[i].TextChanged += OnValueChanged;
                }
                check.Click += OnOptionClick;
            }

            _tabPanels = new List<UIElement> { opening, window, frame, extras };
            _tabButtons = new List<Button>();
            _tabBody = new ContentControl();
            var tabs = new UniformGrid { Rows = 1 };
            var labels = new[] { "1. Opening", "2. Window", "3. Frame", "4. Extras" };
            for (var i = 0; i < labels.Length; i++)
            {
                // A for loop shares one variable across iterations, so without this copy every tab
                // button would call ShowTab(4).
                var index = i;
                var button = new Button { Content = labels[i], Padding = new Thickness(4, 3, 4, 3), BorderThickness = new Thickness(0) };
                button.Click += (_, _) => ShowTab(index);
                _tabButtons.Add(button);
                tabs.Children.Add(button);
            }

            _canvas = new BeamCanvas { Height = 220, ViewMode = "Elevation" };
            _viewCanvas = new BeamCanvas { Height = 180, ViewMode = "Plan" };
            _viewCanvas.AddHandleListener(Flip);
            var plan = new Button { Content = "Plan", Padding = new Thickness(6, 1, 6, 1) };
            var vertical = new Button { Content = "Vertical section", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0) };
            var views = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            views.Children.Add(plan);
            views.Children.Add(vertical);

            _upgrade = new Button { Content = "Make the window", FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 4, 10, 4) };
            _confirm = new Button { Content = "Stop", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
            _forget = new Button { Content = "Done", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(_upgrade);
            buttons.Children.Add(_confirm);
            buttons.Children.Add(_forget);
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            var root = new StackPanel { Margin = new Thickness(8) };
            root.Children.Add(tabs);
            root.Children.Add(Framed(_tabBody));
            root.Children.Add(Framed(_canvas));
            root.Children.Add(Framed(_viewCanvas));
            root.Children.Add(views);
            root.Children.Add(buttons);
            root.Children.Add(_status);
            // With MaxHeight the form scrolls instead of growing past 900 px when there are many
            // rows.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 900 };

            // The handlers are attached only after the default texts are set, so filling the boxes
            // during construction fires none of them.
            foreach (var box in new[] { _rw, _rh, _sill, _left, _right, _top, _bottom, _depth, _frame, _mullion, _sash, _sashThickness })
                box.TextChanged += OnValueChanged;
            _type.SelectionChanged += OnTypeChanged;
            _anchor.SelectionChanged += OnSelectionChanged;
            _name.TextChanged += OnNameChanged;
            _rowCount.TextChanged += OnRowCountChanged;
            _columns.TextChanged += OnColumnsChanged;
            _handle.Click += OnOptionClick;
            _swing.Click += OnModeClick;
            _slide.Click += OnModeClick;
            _load.Click += OnLoadClick;
            _upgrade.Click += OnApplyClick;
            _confirm.Click += OnFlipLengthwiseClick;
            _forget.Click += OnFinishClick;
            _advancedBtn.Click += OnAdvancedClick;
            _simpleBtn.Click += OnSimpleClick;
            nameReset.Click += OnNameResetClick;
            sameFrame.Click += OnSameFrameClick;
            plan.Click += OnPlanClick;
            vertical.Click += OnVerticalClick;

            // Runs after every control and handler exists, because these steps read and redraw the
            // whole form.
            ShowTab(0);
            UpdateAdvanced();
            KindPicked();
        }

        /// <summary>Redraws both drawings from the sizes as set (nothing while the form is being filled); a new view is fitted.</summary>
        private void BuildOnScreen(bool fit)
        {
            // During LoadSizes, or before the canvases exist, no redraw is made.
            if (_filling || _canvas == null || _viewCanvas == null) return;
            var sizes = BuildWindowSizes;
            // A null from BuildWindowSizes leaves both drawings as they were.
            if (sizes == null) return;
            SuggestName();
            foreach (var canvas in new[] { _canvas, _viewCanvas })
            {
                canvas.SetWindow(sizes, Tolerance);
                // Without fit the current pan and zoom are kept.
                if (fit) canvas.ResetView();
            }
        }

        /// <summary>
        /// Fills the form from a window's sizes in a wall of the thickness (mm). Another family's window
        /// keeps only its opening and name editable.
        /// </summary>
        public void LoadSizes(WindowSizes sizes, bool isFastWindow, double wallThickness)
        {
            // While _filling is set, each text change below skips BuildOnScreen; one redraw
            // follows at 681.
            _filling = true;
            Tolerance = wallThickness;
            _rw.Text = LengthUnits.FormatLength(sizes.RoughWidth);
            _rh.Text = LengthUnits.FormatLength(sizes.RoughHeight);
            _sill.Text = LengthUnits.FormatLength(sizes.Sill);
            _left.Text = LengthUnits.FormatLength(sizes.FrameLeft);
            _right.Text = LengthUnits.FormatLength(sizes.FrameRight);
            _top.Text = LengthUnits.FormatLength(sizes.FrameTop);
            _bottom.Text = LengthUnits.FormatLength(sizes.FrameBottom);
            _depth.Text = LengthUnits.FormatLength(sizes.FrameDepth);
            _frame.Text = LengthUnits.FormatLength(sizes.FrameOffset);
            _mullion.Text = LengthUnits.FormatLength(sizes.MullionWidth);
            _sash.Text = LengthUnits.FormatLength(sizes.SashWidth);
            _sashThickness.Text = LengthUnits.FormatLength(sizes.SashThickness);
            // Any FrameAlign other than Front or Back, including null, selects Center.
            _anchor.SelectedIndex = sizes.FrameAlign == "Front" ? 0 : sizes.FrameAlign == "Back" ? 2 : 1;
            _handle.IsChecked = sizes.Handle;
            _sillOut.IsChecked = sizes.SillOut;
            _sillIn.IsChecked = sizes.SillIn;
            _hood.IsChecked = sizes.Hood;
            var extras = new[] { sizes.SillOutProjection, sizes.SillOutThickness, sizes.SillOutExtension, sizes.SillInProjection, sizes.SillInThickness, sizes.SillInExtension, sizes.HoodProjection, sizes.HoodThickness, sizes.HoodExtension };
            var boxes = _outBoxes.Concat(_inBoxes).Concat(_hoodBoxes).ToArray();
            // The order of extras must match the concatenated boxes: outer, inner, then hood, each
            // with Projection, Thickness and Extension.
            for (var i = 0; i < boxes.Length; i++) boxes[i].Text = LengthUnits.FormatLength(extras[i]);
            _flipFacing = sizes.FlipFacing;
            _flipHand = sizes.FlipHand;
            _advanced = sizes.Advanced ?? "";
            var kind = Array.FindIndex(WindowLayout2.TypeCatalog, entry => entry[0].EndsWith("(" + sizes.Kind + ")"));
            // A kind that is not in the catalog selects the last entry.
            _type.SelectedIndex = kind >= 0 ? kind : WindowLayout2.TypeCatalog.Length - 1;
            // Heights are one per row, separated by commas, and "*" becomes empty. Widths are one
            // string per row, separated by '|'. For example, "600,*" gives row 0 the height "600"
            // and row 1 an empty height.
            var heights = (sizes.RowHeights ?? "").Split(',');
            var widths = (sizes.ColumnWidths ?? "").Split('|');
            // Cell kinds are taken in row order, and a row short of kinds is filled with "FIX".
            // For example, ColumnsOf [2, 3] with four kinds leaves the last cell as "FIX".
            var cells = new Queue<string>(sizes.CellKinds);
            var specs = sizes.ColumnsOf.Select((columns, row) => new RowSpec
            {
                ColumnCount = columns,
                Height = row < heights.Length && heights[row] != "*" ? heights[row] : "",
                Widths = row < widths.Length ? widths[row] : "",
                Cells = Enumerable.Range(0, columns).Select(_ => cells.Count > 0 ? cells.Dequeue() : "FIX").ToArray()
            }).ToList();
            _rowCount.Text = specs.Count.ToString();
            BuildRows(specs.Count, specs);
            // The flag is set around the name so OnNameChanged can tell a loaded name from a typed
            // one. _nameIsSet then records whether the loaded name is non-blank.
            _nameBeingFilled = true;
            _name.Text = sizes.Name ?? "";
            _nameBeingFilled = false;
            _nameIsSet = !string.IsNullOrWhiteSpace(_name.Text);
            // For a window of another family, the kind, the grid and the Frame and Extras tabs are
            // disabled, leaving the opening and the name editable.
            foreach (var control in new UIElement[] { _type, _rowCount, _columns, _rowPanel, _advancedBtn, _tabPanels[2], _tabPanels[3] })
                control.IsEnabled = isFastWindow;
            // Cleared before the redraw, because BuildOnScreen returns early while _filling is
            // set.
            _filling = false;
            UpdateAdvanced();
            BuildOnScreen(true);
        }
    }
}
