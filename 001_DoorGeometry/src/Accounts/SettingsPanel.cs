/*
 * Builds a scrolling settings page whose controls mirror two stored objects: LorreNiaSettings
 * (picture width, capture delay, start tab, marker colour and opacity) and BoardSettings (look and
 * display name). The constructor creates the controls and layout, then fills them through
 * LoadSettings from the stored values; ApplyDefaults refills them from fresh defaults. Callers
 * need ValidateDelay to return true before calling SaveSettings, because SaveSettings parses the
 * delay with int.Parse, which throws on text that is not a whole number. SaveSettings writes both
 * objects and switches the tool theme only when the look changed. UpdatePreview keeps the swatch,
 * the opacity caption and the outlined colour button in step with the current choice.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitBoard.Storage;
using RevitBoard.Ui;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;
using Log = WindowGeometry.Log;

namespace Accounts
{
    internal sealed class SettingsPanel
    {
        public SettingsPanel()
        {
            // GroupName makes the two look radios exclusive of each other; the start radios use a
            // separate group.
            lightTheme = new RadioButton {Content = "Light", GroupName = "CheckTheme", Margin = new Thickness(0, 0, 16, 0)};
            darkTheme = new RadioButton {Content = "Dark", GroupName = "CheckTheme"};
            displayName = new TextBox {Width = 260, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "Shown on viewpoints, comments and results (empty: your Windows name)"};
            pictureWidth = new ComboBox {Width = 150, HorizontalAlignment = HorizontalAlignment.Left};
            captureDelay = new TextBox {Width = 70, TextAlignment = TextAlignment.Right, ToolTip = "Longer when the picture shows the view half drawn"};
            startList = new RadioButton {Content = "List", GroupName = "CheckStart", Margin = new Thickness(0, 0, 16, 0)};
            startTable = new RadioButton {Content = "Table", GroupName = "CheckStart"};
            colourButtons = new StackPanel {Orientation = Orientation.Horizontal};
            // The slider runs from 10 to 100 and snaps to steps of ten.
            opacity = new Slider {Width = 200, Minimum = 10, Maximum = 100, TickFrequency = 10, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center};
            opacityText = new TextBlock {VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = Brushes.DimGray};
            markerPreview = new Border
            {
                Width = 160,
                Height = 40,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // Items are the Size labels in order, so SelectedIndex indexes Size directly in
            // LoadSettings and SaveSettings.
            pictureWidth.ItemsSource = Size.Select(s => s.Label).ToList();
            foreach ((string label, string hex) color in Colors)
            {
                // Each Click handler sets markerColour to this button's hex; Tag holds the same
                // hex, so UpdatePreview can outline the chosen button.
                string hex = color.hex;
                System.Windows.Media.Color media = (System.Windows.Media.Color) ColorConverter.ConvertFromString(hex);
                Button button = new Button
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = color.label,
                    Tag = hex,
                    BorderThickness = new Thickness(1),
                    Content = new Border
                    {
                        Width = 18,
                        Height = 18,
                        CornerRadius = new CornerRadius(9),
                        Background = new SolidColorBrush(media)
                    },
                };

                button.Click += delegate
                {
                    markerColour = hex;
                    UpdatePreview();
                };

                colourButtons.Children.Add(button);
            }

            // Any slider move refreshes the caption and the swatch.
            opacity.ValueChanged += (sender, e) => UpdatePreview();
            StackPanel panel = new StackPanel {Margin = new Thickness(16, 12, 16, 12)};
            panel.Children.Add(Note("Settings of the LorreNia tools (Board, Fast Tracker, Ceiling Gaps, Clash, Deviation Map, Cloud tools). Each tool's own numbers are set in its window."));
            panel.Children.Add(Heading("General"));
            panel.Children.Add(Row("Look of the LorreNia windows", Horizontal(lightTheme, darkTheme)));
            panel.Children.Add(Row("My name for the team", displayName));
            panel.Children.Add(Note("The look is for the Fast Tracker, Ceiling Gaps, Clash and point cloud windows; the board keeps its own (its Settings button)."));
            panel.Children.Add(Heading("Fast Tracker"));
            panel.Children.Add(Row("Picture width (larger is scaled down)", pictureWidth));
            panel.Children.Add(Row("Wait before the picture", Horizontal(captureDelay, new TextBlock {Text = "ms", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray})));
            panel.Children.Add(Row("Open on", Horizontal(startList, startTable)));
            panel.Children.Add(Heading("Marker"));
            panel.Children.Add(Note("The block drawn in the 3D view over a gap or a clash (on screen and in its picture only, never in the model)."));
            panel.Children.Add(Row("Colour", colourButtons));
            panel.Children.Add(Row("Seen", Horizontal(opacity, opacityText)));
            // A left margin of 260 matches the label column in Row, lining the preview up under
            // the controls.
            markerPreview.Margin = new Thickness(260, 6, 0, 0);
            panel.Children.Add(markerPreview);
            var scroll = new ScrollViewer {Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto};
            rootView = scroll;
            LoadSettings(LorreNiaSettings.Load(), BoardSettings.Load());
        }

        public void LoadSettings(LorreNiaSettings fast, BoardSettings board)
        {
            // Any value other than "Dark", ignoring case and including null, selects Light.
            lightTheme.IsChecked = !string.Equals(board.ToolTheme, "Dark", StringComparison.OrdinalIgnoreCase);
            darkTheme.IsChecked = !lightTheme.IsChecked;
            displayName.Text = board.DisplayName ?? "";
            // Width is matched exactly; an unknown width falls back to index 3, the "1920 px"
            // entry.
            int index = Array.FindIndex(Size, s => s.Width == fast.PictureMaxWidth);
            pictureWidth.SelectedIndex = index < 0 ? 3 : index;
            captureDelay.Text = fast.CaptureDelayMs.ToString(CultureInfo.InvariantCulture);
            // This comparison is case-sensitive: only the exact text "Table" picks Table, and
            // anything else, null included, picks List.
            startTable.IsChecked = fast.StartTab == "Table";
            startList.IsChecked = fast.StartTab != "Table";
            markerColour = fast.MarkerColor;
            // Clamped to the slider range, so a stored 0 shows as 10 and 150 shows as 100.
            opacity.Value = Math.Max(10, Math.Min(100, fast.MarkerOpacityPercent));
            UpdatePreview();
        }

        /// <summary>
        /// Resets every setting to the LorreNiaSettings defaults and a Light look while keeping
        /// the name typed in the box; nothing is saved until SaveSettings runs.
        /// </summary>
        public void ApplyDefaults()
        {
            BoardSettings board = new BoardSettings
                {DisplayName = string.IsNullOrWhiteSpace(displayName.Text) ? null : displayName.Text.Trim()};

            // The new BoardSettings has no ToolTheme set, which LoadSettings reads as Light.
            LoadSettings(new LorreNiaSettings(), board);
        }

        public bool ValidateDelay(Window owner)
        {
            // Accepts a trimmed whole number from 0 to 5000 inclusive, read in invariant culture:
            // " 250 " passes, while "-1", "5001" and "1.5" fail.
            if (int.TryParse(captureDelay.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                && value >= 0 && value <= 5000)
            {
                return true;
            }

            // Focuses the box and selects the bad text, so the user can retype it right after
            // closing the message.
            captureDelay.Focus();
            captureDelay.SelectAll();
            MessageBox.Show(owner, "LorreNia > Wait before the picture: type a whole number from 0 to 5000 (ms).",
                owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        public void SaveSettings()
        {
            // Starts from the stored LorreNiaSettings, so fields this page does not show keep
            // their stored values when saved.
            LorreNiaSettings fast = LorreNiaSettings.Load().Copy();
            // Math.Max turns an empty selection (-1) into index 0, which is the "As on screen"
            // entry with width 0.
            fast.PictureMaxWidth = Size[Math.Max(0, pictureWidth.SelectedIndex)].Width;
            fast.CaptureDelayMs = int.Parse(captureDelay.Text.Trim(), CultureInfo.InvariantCulture);
            fast.StartTab = startTable.IsChecked == true ? "Table" : "List";
            fast.MarkerColor = markerColour;
            // Because the slider snaps to tens, the cast keeps values such as 40 or 70.
            fast.MarkerOpacityPercent = (int) opacity.Value;
            BoardSettings board = BoardSettings.Load();
            string theme = darkTheme.IsChecked == true ? "Dark" : "Light";
            // Worked out before anything is saved, by comparing the theme currently in use with
            // the chosen one.
            bool relook = Theme.ToolIsDark() != (theme == "Dark");
            board.DisplayName = string.IsNullOrWhiteSpace(displayName.Text) ? null : displayName.Text.Trim();
            board.ToolTheme = theme;
            board.Save();
            fast.Save();
            if (relook)
            {
                Theme.SetToolTheme(theme == "Dark");
            }

            Log.Info(string.Format("LorreNia settings saved: look {0}, picture {1}, delay {2}, start {3}, marker {4} {5} %",
                board.ToolTheme, fast.PictureMaxWidth, fast.CaptureDelayMs, fast.StartTab, fast.MarkerColor,
                fast.MarkerOpacityPercent));
        }

        private void UpdatePreview()
        {
            System.Windows.Media.Color color;
            try
            {
                // markerColour can come from stored settings; if the conversion throws, the swatch
                // falls back to red.
                color = (System.Windows.Media.Color) ColorConverter.ConvertFromString(markerColour);
            }
            catch (Exception)
            {
                color = System.Windows.Media.Colors.Red;
            }

            int percent = (int) opacity.Value;
            opacityText.Text = string.Format("{0} %  ({1} % see-through)", percent, 100 - percent);
            // Alpha is 255 × percent / 100 in integer arithmetic: 60 gives 153, 100 gives 255 and
            // 10 gives 25.
            markerPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte) (255 * percent / 100),
                color.R, color.G, color.B));
            markerPreview.BorderBrush = new SolidColorBrush(color);
            foreach (object child in colourButtons.Children)
            {
                Button button = (Button) child;
                // Outlines the button whose hex matches markerColour, ignoring case; if the stored
                // colour is not one of the presets, no button is outlined.
                button.BorderBrush = string.Equals((string) button.Tag, markerColour, StringComparison.OrdinalIgnoreCase)
                    ? Brushes.Black
                    : Brushes.Transparent;
            }
        }

        private static TextBlock Heading(string text)
        {
            return new TextBlock {Text = text, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 16, 0, 6)};
        }

        private static TextBlock Note(string text)
        {
            return new TextBlock {Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 6)};
        }

        private static FrameworkElement Row(string label, FrameworkElement control)
        {
            // Two columns: a fixed 260 wide label column, with the control taking the rest.
            Grid grid = new Grid {Margin = new Thickness(0, 4, 0, 4)};
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(260)});
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock text = new TextBlock {Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap};
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(text);
            grid.Children.Add(control);
            return grid;
        }

        private static StackPanel Horizontal(params FrameworkElement[] items)
        {
            StackPanel panel = new StackPanel {Orientation = Orientation.Horizontal};
            foreach (FrameworkElement item in items)
            {
                panel.Children.Add(item);
            }

            return panel;
        }

        public FrameworkElement RootView()
        {
            return rootView;
        }

        private readonly System.Windows.Controls.RadioButton lightTheme;

        private readonly System.Windows.Controls.RadioButton darkTheme;

        private readonly System.Windows.Controls.TextBox displayName;

        private readonly System.Windows.Controls.ComboBox pictureWidth;

        private readonly System.Windows.Controls.TextBox captureDelay;

        private readonly System.Windows.Controls.RadioButton startList;

        private readonly System.Windows.Controls.RadioButton startTable;

        private readonly System.Windows.Controls.StackPanel colourButtons;

        private readonly System.Windows.Controls.Slider opacity;

        private readonly System.Windows.Controls.TextBlock opacityText;

        private readonly System.Windows.Controls.Border markerPreview;

        /// <summary>
        /// Hex text of the chosen marker colour, set by LoadSettings or a colour button and saved
        /// as it stands.
        /// </summary>
        private string markerColour;

        private readonly System.Windows.FrameworkElement rootView;

        /// <summary>
        /// Preset marker colours: the label becomes the button tooltip, and the hex becomes the
        /// button Tag and the value that is saved.
        /// </summary>
        private static readonly (string Label, string Hex)[] Colors = {("Red", "#E62828"), ("Orange", "#F07A12"), ("Magenta", "#D62AD0"), ("Yellow", "#F2C511"), ("Blue", "#1E7BE6"), ("Green", "#22A447")};

        /// <summary>
        /// Width 0 is the "As on screen" entry; index 3 is the fallback LoadSettings uses for an
        /// unknown width.
        /// </summary>
        private static readonly (string Label, int Width)[] Size = {("As on screen", 0), ("1280 px", 1280), ("1600 px", 1600), ("1920 px", 1920), ("2560 px", 2560)};
    }
}
