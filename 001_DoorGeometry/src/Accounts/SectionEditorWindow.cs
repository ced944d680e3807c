/*
 * A WPF tool window for editing a section, owned by a native host window. It shows a rendered
 * section tile with a SectionCanvas overlay, or a view cube, depending on which family button is
 * pressed. Buttons and lists raise events such as ModeRequested, FamilySelected and MarkingChanged
 * for the host, which reports back through SetMode, ShowStatus and ShowError. Middle-button drags
 * and the wheel re-render the tile with a new offset or scale. The dimension boxes feed a
 * suggested type name and, on Apply, are validated into GetEditedType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WindowGeometry;

namespace Accounts
{
    public sealed partial class SectionEditorWindow : Window
    {
        /// <summary>
        /// Win32 key-down and key-up message ids and the Escape virtual key code, posted by
        /// SendEscape to the owner window.
        /// </summary>
        private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, VkEscape = 0x1B;

        /// <summary>
        /// Owner handle set by Launch; while it is zero, SendEscape does nothing.
        /// </summary>
        private IntPtr _hwnd;
        /// <summary>
        /// True while LoadFamilies swaps the list, so that the selection changes it makes do not
        /// reach OnFamilyChanged as user choices.
        /// </summary>
        private bool _suppressSelection;
        /// <summary>
        /// Last rendered tile; its Style, Scale, Offset and Padding are reused when resizing,
        /// panning or resetting the section view.
        /// </summary>
        private ArrowRenderer.ImageTile _tile;
        private readonly ComboBox _combo;
        private readonly Button _place;
        private readonly Button _preview;
        private readonly Button _publish;
        private readonly Button _compare;
        private readonly CheckBox _marking;
        private readonly TextBlock _status;
        private readonly StackPanel _familyPanel;
        private const int InitialPreviewSize = 360;
        /// <summary>
        /// Side length in pixels of the square preview, which ResizePreview keeps at 160 or more.
        /// </summary>
        private int _previewSize;
        private readonly List<Button> _familyButtons;
        private readonly TextBlock _title;
        private readonly Image _image;
        private readonly SectionCanvas _canvas;
        private readonly Grid _previewHost;
        private readonly ViewCubeControl _viewCube;
        private Button _undoButton;
        private Button _clearButton;
        private readonly ComboBox _families;
        private readonly TextBox _depth;
        private readonly TextBox _width;
        private readonly TextBox _web;
        private readonly TextBox _flange;
        private readonly TextBox _typeName;
        private readonly TextBlock _error;
        /// <summary>
        /// Set once the user types in the name box, after which dimension edits stop replacing the
        /// name; _settingName marks writes made by code.
        /// </summary>
        private bool _nameEdited;
        private bool _settingName;
        private readonly CheckBox _lock;
        private readonly Button _applyButton;
        /// <summary>
        /// Cursor position at the last step of a middle-button pan, or null when no pan is running.
        /// </summary>
        private Point? _panStart;
        /// <summary>
        /// Limits pan re-renders to one every 30 ms.
        /// </summary>
        private readonly Stopwatch _panTimer;

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public event Action<BeamPanelCommand> ModeRequested;

        public event Action CancelRequested;

        public event Action<string> FamilySelected;

        public event Action<bool> MarkingChanged;

        public bool IsPinned => _marking.IsChecked.GetValueOrDefault();

        public bool IsLocked => _lock.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Set only by ValidateType when every check passes, so it keeps the last valid type after
        /// a failed attempt.
        /// </summary>
        public ArrowLabelData GetEditedType { get; private set; }

        /// <summary>Gets the item currently chosen in the list.</summary>
        public string SelectedFamily => _combo.SelectedItem as string;

        /// <summary>
        /// The window is shown without taking focus and owned by the native handle. The checkbox is
        /// set before its handlers are attached, so the starting value raises no MarkingChanged.
        /// </summary>
        public static SectionEditorWindow Launch(IntPtr ownerHwnd, IList<string> keys, string initialKey,
            bool marking)
        {
            var w = new SectionEditorWindow { _hwnd = ownerHwnd, ShowActivated = false, ResizeMode = ResizeMode.CanResizeWithGrip };
            new System.Windows.Interop.WindowInteropHelper(w) { Owner = ownerHwnd };
            w.LoadFamilies(keys, initialKey);
            w._marking.IsChecked = marking;
            w._marking.Checked += (s, e) => w.MarkingChanged?.Invoke(true);
            w._marking.Unchecked += (s, e) => w.MarkingChanged?.Invoke(false);
            w.Show();
            return w;
        }

        /// <summary>Refreshes the list.</summary>
        public void LoadFamilies(IList<string> keys, string selectKey)
        {
            _suppressSelection = true;
            _combo.ItemsSource = keys.ToList();
            // The families of the listed types ("Family : Type"), for a new type's family.
            _families.ItemsSource = keys.Select(key => key.Split(new[] { " : " }, 2, StringSplitOptions.None)[0]).Distinct().ToList();
            if (_families.SelectedItem == null) _families.SelectedIndex = _families.Items.Count > 0 ? 0 : -1;
            // Falls back to the first key when selectKey is absent, or to null when the list is
            // empty.
            _combo.SelectedItem = keys.Contains(selectKey) ? selectKey : keys.FirstOrDefault();
            _suppressSelection = false;
        }

        /// <summary>Selects an item by name.</summary>
        public void SelectFamily(string key)
        {
            // Keys not in the current list are ignored. Because suppression is off here, a change
            // raises FamilySelected through OnFamilyChanged.
            if (_combo.ItemsSource is List<string> l && l.Contains(key)) _combo.SelectedItem = key;
        }

        public void SetMode(BeamPanelCommand state)
        {
            // Only Preview and Publish are highlighted: the button matching the state turns blue
            // with white text, and the other turns pale grey with black text.
            foreach (var t in new[] { Tuple.Create(_preview, BeamPanelCommand.Preview),
                                      Tuple.Create(_publish, BeamPanelCommand.Publish) })
            {
                var on = t.Item2 == state;
                t.Item1.Background = on ? new SolidColorBrush(Color.FromRgb(30, 110, 230)) :
                    new SolidColorBrush(Color.FromRgb(240, 242, 245));
                t.Item1.Foreground = on ? Brushes.White : Brushes.Black;
            }
            // Compare is enabled for every state except the enum's zero value.
            _compare.IsEnabled = state != 0;
        }

        public void ShowStatus(string text, bool ok = true)
        {
            // Null clears the text. The tooltip is set only for non-empty text, so that a long
            // message can still be read in full.
            _status.Text = text ?? "";
            _status.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            _status.Foreground = ok ? Brushes.Black : Brushes.Firebrick;
        }

        public void ShowError(string text)
        {
            _error.Text = text ?? "";
            _error.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        }

        public double GetRotation { get; private set; }

        public bool GetMirrored { get; private set; }

        private void ResizePreview(int size)
        {
            size = Math.Max(160, size);
            // An unchanged size returns early, which avoids a needless re-render.
            if (size == _previewSize) return;
            double previous = _previewSize;
            _previewSize = size;
            foreach (FrameworkElement element in new FrameworkElement[] { _previewHost, _image, _canvas, _viewCube })
            {
                element.Width = size;
                element.Height = size;
            }
            if (_tile?.Style != null)
                ShowTile(ArrowRenderer.Render(_tile.Style, size, _tile.Scale * size / previous, _tile.Offset, _tile.Padding));
        }

        /// <summary>
        /// Hands the same tile to the image and the canvas, so that the overlay matches the
        /// picture.
        /// </summary>
        private void ShowTile(ArrowRenderer.ImageTile tile)
        {
            _tile = tile;
            _image.Source = tile.Image;
            _canvas.section = tile;
            _canvas.InvalidateVisual();
        }

        public void SendEscape()
        {
            if (_hwnd == IntPtr.Zero) return;
            // Posts a down message and then an up message without waiting, as if Escape were
            // pressed in the owner window.
            PostMessage(_hwnd, WmKeyDown, (IntPtr)VkEscape, IntPtr.Zero);
            PostMessage(_hwnd, WmKeyUp, (IntPtr)VkEscape, IntPtr.Zero);
        }

        private void UpdateSuggestedName()
        {
            // Once the user has typed a name, dimension edits no longer overwrite it.
            if (_nameEdited) return;
            double depth, width;
            if (LengthUnits.TryParseLength(_depth.Text, out depth) && LengthUnits.TryParseLength(_width.Text, out width))
            {
                // While this flag is set, OnNameTextChanged does not treat the change as a user
                // edit.
                _settingName = true;
                // {0:0} rounds to whole numbers, so depth 250.4 and width 125 give "250X125
                // (scan)".
                _typeName.Text = string.Format("{0:0}X{1:0} (scan)", depth, width);
                _settingName = false;
            }
        }

        private bool ValidateType()
        {
            var sizes = new double[4];
            // The order is depth, width, web, flange, which the checks below and the
            // ArrowLabelData fields rely on.
            TextBox[] boxes = { _depth, _width, _web, _flange };
            for (int i = 0; i < 4; i++)
            {
                // Stops at the first box that does not parse or is not positive, leaving
                // GetEditedType as it was.
                if (!LengthUnits.TryParseLength(boxes[i].Text, out sizes[i]) || sizes[i] <= 0d)
                {
                    _error.Text = "Every size must be a length above zero, in " + LengthUnits.UnitDescription() + ".";
                    return false;
                }
            }
            // Depth 300 with flange 150 fails because 300 is not below 300; web 10 with width 10
            // fails for the same reason.
            if (sizes[3] * 2d >= sizes[0] || sizes[2] >= sizes[1])
            {
                _error.Text = "The flanges must be thinner than half the depth, and the web thinner than the width.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(_typeName.Text) || _families.SelectedItem == null)
            {
                _error.Text = "Choose the family and give the type a name.";
                return false;
            }
            _error.Text = "";
            // X, Y, Width and Height receive depth, width, web and flange in that order.
            GetEditedType = new ArrowLabelData
            {
                Label = (string)_families.SelectedItem,
                Description = _typeName.Text.Trim(),
                X = sizes[0],
                Y = sizes[1],
                Width = sizes[2],
                Height = sizes[3]
            };
            return true;
        }

        private void ShowSection()
        {
            _viewCube.Visibility = Visibility.Hidden;
            // The preset is applied while the cube is hidden, so it is already set when the cube
            // is next shown.
            _viewCube.SetViewPreset("Section");
            _image.Visibility = _canvas.Visibility = Visibility.Visible;
            // Undo and Clear act on the canvas, so they are enabled only in the section view.
            _undoButton.IsEnabled = _clearButton.IsEnabled = true;
        }

        private void ShowModelView(string preset)
        {
            _image.Visibility = _canvas.Visibility = Visibility.Hidden;
            _viewCube.Visibility = Visibility.Visible;
            _undoButton.IsEnabled = _clearButton.IsEnabled = false;
            // A null preset keeps the cube's current orientation; Shift with the middle button
            // uses this to start orbiting from where the cube already is.
            if (preset != null) _viewCube.SetViewPreset(preset);
            _viewCube.UpdateLayout();
        }

        private static Button MakeButton(string text, string tip)
        {
            return new Button { Content = text, ToolTip = tip, MinWidth = 96,
                Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 6, 0), FontWeight = FontWeights.SemiBold };
        }

        private static Button MakeSmallButton(string text, string tip)
        {
            return new Button { Content = text, ToolTip = tip, Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 0) };
        }

        private void OnCanvasMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel does nothing while the cube is shown or before a tile is rendered. Wheel
            // up zooms by 1.25 and wheel down by 0.8, about the cursor.
            if (_viewCube.Visibility == Visibility.Visible || _tile?.Style == null) return;
            ZoomAt(e.GetPosition(_canvas), e.Delta > 0 ? 1.25 : 0.8);
            e.Handled = true;
        }

        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the middle button acts here. With Shift it switches to the cube and passes the
            // press on to the cube.
            if (_viewCube.Visibility == Visibility.Visible || e.ChangedButton != MouseButton.Middle) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                ShowModelView(null);
                _viewCube.OnMouseDown(e);
                return;
            }
            _panStart = e.GetPosition(_canvas);
            // Capture is held on the host, so moves outside the preview keep arriving until the
            // button is released.
            _previewHost.CaptureMouse();
            e.Handled = true;
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (!_panStart.HasValue || _tile?.Style == null || _panTimer.ElapsedMilliseconds < 30L) return;
            _panTimer.Restart();
            Point p = e.GetPosition(_canvas);
            // Pixel drags are divided by the scale to get model units. With scale 2, a 10-pixel
            // drag to the right lowers Offset by 5, and a downward drag raises Padding.
            ShowTile(ArrowRenderer.Render(_tile.Style, _tile.PixelWidth, _tile.Scale,
                _tile.Offset - (p.X - _panStart.Value.X) / _tile.Scale,
                _tile.Padding + (p.Y - _panStart.Value.Y) / _tile.Scale));
            // The anchor moves to the current point, so each step applies only the movement since
            // the last render.
            _panStart = p;
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_panStart.HasValue || e.ChangedButton != MouseButton.Middle) return;
            _panStart = null;
            _previewHost.ReleaseMouseCapture();
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fits the square to the smaller side minus 2 pixels; a 500 by 400 host gives 398.
            ResizePreview((int)Math.Floor(Math.Min(e.NewSize.Width, e.NewSize.Height)) - 2);
        }

        private void OnPlaceClick(object sender, RoutedEventArgs e)
        {
            ModeRequested?.Invoke(BeamPanelCommand.Place);
        }

        private void OnFamilyChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic refills and empty selections are not reported to the host.
            if (!_suppressSelection && SelectedFamily != null) FamilySelected?.Invoke(SelectedFamily);
        }

        private void OnPickClick(object sender, RoutedEventArgs e)
        {
            ModeRequested?.Invoke(BeamPanelCommand.Pick);
        }

        private void OnPreviewClick(object sender, RoutedEventArgs e)
        {
            ModeRequested?.Invoke(BeamPanelCommand.Preview);
        }

        private void OnPublishClick(object sender, RoutedEventArgs e)
        {
            ModeRequested?.Invoke(BeamPanelCommand.Publish);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke();
        }

        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            _canvas.Undo();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            _canvas.Clear();
        }

        private void OnTick(object s, EventArgs e)
        {
            RefreshPreview();
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Apply is requested only when the inputs are valid; otherwise _error already holds
            // the reason.
            if (ValidateType()) ModeRequested?.Invoke(BeamPanelCommand.Apply);
        }

        private void OnNameTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_settingName) _nameEdited = true;
        }

        private void OnDimensionTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSuggestedName();
        }

        /// <summary>
        /// The button named "Section" resets and shows the section tile; any other name is passed
        /// to the cube as a view preset.
        /// </summary>
        private sealed class FamilyItemHandler
        {
            public string familyName;
            public SectionEditorWindow owner;

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                if (familyName == "Section")
                {
                    if (owner._tile?.Style != null)
                        owner.ShowTile(ArrowRenderer.Render(owner._tile.Style, owner._previewSize, 0d, 0d, 0d));
                    owner.ShowSection();
                    return;
                }
                owner.ShowModelView(familyName);
            }
        }

        /// <summary>
        /// A step of 2 toggles the mirror. A step of 3 toggles it and adds 180 degrees. Any other
        /// step rotates by step times 5 degrees, or step times 1 degree with Shift held.
        /// </summary>
        private sealed class RotateHandler
        {
            public int step;
            public SectionEditorWindow owner;

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                double delta = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 1 : 5;
                if (step == 2)
                {
                    owner.GetMirrored = !owner.GetMirrored;
                }
                else if (step == 3)
                {
                    owner.GetMirrored = !owner.GetMirrored;
                    owner.GetRotation = owner.GetRotation + 180d;
                }
                else
                {
                    owner.GetRotation = owner.GetRotation + step * delta;
                }
                // Wraps the angle into [-180, 180). For example, 190 gives (190 + 540) % 360 - 180
                // = -170, and -185 gives 175.
                owner.GetRotation = (owner.GetRotation % 360d + 540d) % 360d - 180d;
                // The canvas receives the new angle and mirror state to update its description,
                // and the cube is then shown at the current preset.
                owner._canvas.SetView(owner.GetRotation, owner.GetMirrored);
                owner.ShowModelView(owner.CurrentViewPreset());
            }
        }
    }
}
