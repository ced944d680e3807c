using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WindowGeometry;

namespace Accounts
{
    public sealed partial class SectionEditorWindow
    {
        /// <summary>
        /// Restarted on each keystroke in the size boxes, so the preview is redrawn once per pause
        /// in typing, not once per key.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        /// <summary>
        /// The Fast Beam panel: the type to place, the pick modes, the section preview (its turn,
        /// the 3D cube and the measures), and the sizes of a new type with Apply.
        /// </summary>
        public SectionEditorWindow()
        {
            Title = "Fast Beam";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.ToolWindow;
            Topmost = true;
            _panTimer = Stopwatch.StartNew();
            _familyButtons = new List<Button>();
            _title = new TextBlock { Text = "Fast Beam", FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
            _combo = new ComboBox { Margin = new Thickness(0, 0, 0, 6), ToolTip = "The type Place puts on the points." };
            _combo.SelectionChanged += OnFamilyChanged;
            _preview = MakeButton("Scan", "2 Pick to Scan a beam: the type whose section fits its points best is placed.");
            _preview.Click += OnPreviewClick;
            _publish = MakeButton("Place", "2 Pick to Place a beam of the chosen type along its points.");
            _publish.Click += OnPublishClick;
            Button compare = MakeSmallButton("Compare", "Scan once: the types are compared on the points.");
            compare.Click += OnPickClick;
            _place = MakeSmallButton("Place once", "Place one beam of the chosen type.");
            _place.Click += OnPlaceClick;
            // SetMode enables it only while a pick runs.
            _compare = MakeSmallButton("Cancel", "Ends the pick (Esc).");
            _compare.Click += OnCancelClick;
            _marking = new CheckBox { Content = "Disallow joins at the ends", Margin = new Thickness(0, 6, 0, 0) };
            _lock = new CheckBox { Content = "Join to the framing it meets", IsChecked = true, Margin = new Thickness(0, 2, 0, 6) };
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };

            // The image, the canvas, the view cube and their host all share one size, so the
            // stacked layers line up pixel for pixel.
            _previewSize = InitialPreviewSize;
            // Stretch.None keeps the rendered tile at its own pixel size; the zoom maths in ZoomAt
            // relies on one tile pixel being one screen pixel.
            _image = new Image { Width = _previewSize, Height = _previewSize, Stretch = Stretch.None };
            _canvas = new SectionCanvas { Width = _previewSize, Height = _previewSize };
            _viewCube = new ViewCubeControl { Width = _previewSize, Height = _previewSize, Visibility = Visibility.Hidden };
            _previewHost = new Grid { Width = _previewSize, Height = _previewSize, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left };
            // Children are added back to front: the image, then the canvas over it, then the view
            // cube on top, which starts hidden.
            _previewHost.Children.Add(_image);
            _previewHost.Children.Add(_canvas);
            _previewHost.Children.Add(_viewCube);
            _previewHost.PreviewMouseWheel += OnCanvasMouseWheel;
            _previewHost.PreviewMouseDown += OnCanvasMouseDown;
            _previewHost.PreviewMouseMove += OnCanvasMouseMove;
            _previewHost.PreviewMouseUp += OnCanvasMouseUp;
            // The preview follows its 1 px frame's size; its own would shrink it at every resize.
            Border previewFrame = new Border { Child = _previewHost, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1) };
            previewFrame.SizeChanged += OnCanvasSizeChanged;

            _familyPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            foreach (string view in new[] { "Section", "Top", "Side", "3D" })
            {
                Button button = MakeSmallButton(view, "Show the " + view + " view.");
                // Each button gets its own handler object holding its view name, so a click always
                // reports the button that was pressed.
                button.Click += new FamilyItemHandler { familyName = view, owner = this }.OnClick;
                _familyButtons.Add(button);
                _familyPanel.Children.Add(button);
            }
            // The number is the step each button passes to its handler: 1 and -1 go with the two
            // turn arrows, 2 and 3 with the two mirror arrows.
            foreach (var turn in new[] { Tuple.Create("⟲", 1), Tuple.Create("⟳", -1), Tuple.Create("⇋", 2), Tuple.Create("⇅", 3) })
            {
                Button button = MakeSmallButton(turn.Item1, "Turn or mirror the section (Shift: 1° steps).");
                button.Click += new RotateHandler { step = turn.Item2, owner = this }.OnClick;
                _familyPanel.Children.Add(button);
            }
            _undoButton = MakeSmallButton("Undo", "Remove the last measure.");
            _undoButton.Click += OnUndoClick;
            _clearButton = MakeSmallButton("Clear", "Remove every measure.");
            _clearButton.Click += OnClearClick;
            _familyPanel.Children.Add(_undoButton);
            _familyPanel.Children.Add(_clearButton);

            _families = new ComboBox { Margin = new Thickness(0, 0, 0, 4), ToolTip = "The family of the new type." };
            _depth = new TextBox();
            _width = new TextBox();
            _web = new TextBox();
            _flange = new TextBox();
            _typeName = new TextBox();
            Grid sizes = new Grid();
            sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sizes.ColumnDefinitions.Add(new ColumnDefinition());
            string unit = LengthUnits.CurrentSuffix();
            // The order matters: the first four rows are the lengths that get
            // OnDimensionTextChanged at 156, and the type name comes last.
            var rows = new[] { Tuple.Create("Depth" + unit, _depth), Tuple.Create("Width" + unit, _width), Tuple.Create("Web" + unit, _web), Tuple.Create("Flange" + unit, _flange), Tuple.Create("Type name", _typeName) };
            for (int i = 0; i < rows.Length; i++)
            {
                sizes.RowDefinitions.Add(new RowDefinition());
                var label = new TextBlock { Text = rows[i].Item1, Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, i);
                Grid.SetRow(rows[i].Item2, i);
                Grid.SetColumn(rows[i].Item2, 1);
                rows[i].Item2.Margin = new Thickness(0, 2, 0, 2);
                sizes.Children.Add(label);
                sizes.Children.Add(rows[i].Item2);
                // Only the four length boxes get this handler; the type name box is wired to
                // OnNameTextChanged instead.
                if (i < 4) rows[i].Item2.TextChanged += OnDimensionTextChanged;
            }
            _typeName.TextChanged += OnNameTextChanged;
            _error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
            _applyButton = MakeButton("Apply", "Make a type of these sizes in the family.");
            _applyButton.Click += OnApplyClick;

            // The preview follows the typed sizes a moment after the typing stops.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _refreshTimer.Tick += OnTick;
            // Stop followed by Start restarts the 300 ms countdown, so a run of keystrokes leads
            // to only one Tick.
            foreach (TextBox box in new[] { _depth, _width, _web, _flange, _typeName })
                box.TextChanged += (s, e) => { _refreshTimer.Stop(); _refreshTimer.Start(); };

            StackPanel modes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (Button button in new[] { _preview, _publish, compare, _place, _compare })
                modes.Children.Add(button);
            StackPanel root = new StackPanel { Margin = new Thickness(10) };
            foreach (UIElement element in new UIElement[] { _title, _combo, modes, _marking, _lock, _status, previewFrame, _familyPanel,
                new TextBlock { Text = "New type from the section", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) },
                _families, sizes, _error, _applyButton })
                root.Children.Add(element);
            Content = root;
            // Stopping the timer on close keeps a pending Tick from redrawing a window that has
            // already closed.
            Closed += (s, e) => _refreshTimer.Stop();
        }

        /// <summary>Zooms the section by the factor, keeping the point under the cursor in place.</summary>
        private void ZoomAt(Point at, double factor)
        {
            // Offset and Padding are the model x and y at the tile centre, as they are passed to
            // Render. Screen y grows downward while model y grows upward, hence the minus sign.
            // For example, with PixelWidth 200 the centre is at 100; a cursor at X 150 with Scale
            // 2 and Offset 10 sits over x 35. Doubling to Scale 4 gives a new centre x of 35 -
            // 50/4 = 22.5, which keeps x 35 under the cursor.
            double half = _tile.PixelWidth / 2.0;
            double x = _tile.Offset + (at.X - half) / _tile.Scale;
            double y = _tile.Padding - (at.Y - half) / _tile.Scale;
            double scale = _tile.Scale * factor;
            ShowTile(ArrowRenderer.Render(_tile.Style, _tile.PixelWidth, scale, x - (at.X - half) / scale, y + (at.Y - half) / scale));
        }

        /// <summary>Draws the typed section (depth and width, named by the type name), keeping the zoom.</summary>
        private void RefreshPreview()
        {
            // Stopping the timer here means a direct call is not followed by a second redraw from
            // a Tick still pending.
            _refreshTimer.Stop();
            // Sizes that do not parse, or are zero or negative, leave the last drawing in place.
            if (!LengthUnits.TryParseLength(_depth.Text, out double depth) || !LengthUnits.TryParseLength(_width.Text, out double width) || depth <= 0 || width <= 0)
                return;
            // Left and Top centre the rectangle on the origin. A width of 200 and a depth of 300
            // give Left -100 and Top 150.
            var style = new ArrowRenderer.ArrowMetrics { Text = _typeName.Text, Width = width, Height = depth, Left = -width / 2, Top = depth / 2 };
            // A changed size is fitted again; the same size keeps the pan and zoom.
            bool same = _tile?.Style != null && _tile.Style.Width == width && _tile.Style.Height == depth;
            ShowTile(ArrowRenderer.Render(style, _previewSize, same ? _tile.Scale : 0, same ? _tile.Offset : 0, same ? _tile.Padding : 0));
        }

        /// <summary>The view the cube shows after a turn: the one it shows, or the 3D view when the section was shown.</summary>
        private string CurrentViewPreset()
        {
            return _viewCube.Visibility == Visibility.Visible ? null : "3D";
        }
    }
}
