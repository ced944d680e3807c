/*
 * Builds a WPF panel that edits a GraphicOverride: a button that sets one colour on every layer,
 * two line rows with colour and weight, four fill rows with colour and pattern, and rows for
 * surface transparency and halftone. Each row's event handlers write the user's input into the
 * current overrides object. Each row also registers a refresher closure that copies that object's
 * values back into its controls. LoadSettings swaps the object and runs all refreshers with the
 * refreshing flag set, so the control events raised by those programmatic updates neither write
 * back nor fire the changed handlers. Rows reach their layer through a getter called when an event
 * fires, so they follow whichever object LoadSettings installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Framing;
using Autodesk.Revit.UI;
using WindowGeometry;
using Color = Autodesk.Revit.DB.Color;
using Orientation = System.Windows.Controls.Orientation;

namespace Accounts
{
    /// <summary>Editor for a set of graphic overrides: a checkbox (plus widgets) per line and
    /// fill layer, and the surface transparency and halftone.</summary>
    internal sealed class FitSettingsPanel : StackPanel
    {
        private readonly IList<string> patternNames;
        /// <summary>
        /// One closure per row, in row order, each pulling the current overrides into its controls;
        /// RefreshAll runs them all.
        /// </summary>
        private readonly List<Action> refreshers = new();
        /// <summary>
        /// Replaced wholesale by LoadSettings; handlers read this field when they fire, never a
        /// captured copy.
        /// </summary>
        private GraphicOverride overrides = new();
        /// <summary>
        /// True only while RefreshAll runs; value and selection handlers check it so programmatic
        /// updates are not taken as user edits.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Listeners attached through AddChanged, invoked after each user edit.
        /// </summary>
        private Action? changed;

        public void AddChanged(Action handler) => changed += handler;

        public void RemoveChanged(Action handler) => changed -= handler;

        /// <summary>Fill pattern names offered for the surface and cut fill rows.</summary>
        public FitSettingsPanel(IList<string> patterns)
        {
            // The list is kept by reference and bound as the source of every pattern combo box.
            patternNames = patterns;
            var oneColour = new Button
            {
                Content = "One colour for everything…",
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Opens the dialog on PrimaryColor; cancelling leaves every layer unchanged.
            oneColour.Click += (_, _) =>
            {
                if (!ShowColorDialog(overrides.PrimaryColor, out var colour))
                {
                    return;
                }

                foreach (var layer in overrides.Layers)
                {
                    layer.Color = colour;
                }

                // Refreshes first so the swatches show the new colour; changed is invoked directly
                // because RefreshAll has already cleared the refreshing flag.
                RefreshAll();
                changed?.Invoke();
            };
            Children.Add(oneColour);
            Children.Add(CreateWeightRow("Projection lines", () => overrides.ProjectionLines));
            Children.Add(CreateWeightRow("Cut lines", () => overrides.CutLines));
            Children.Add(CreateTypeRow("Surface foreground", () => overrides.SurfaceForeground));
            Children.Add(CreateTypeRow("Surface background", () => overrides.SurfaceBackground));
            Children.Add(CreateTypeRow("Cut foreground", () => overrides.CutForeground));
            Children.Add(CreateTypeRow("Cut background", () => overrides.CutBackground));
            var transparencyChecked = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Width = 24 };
            var transparencyValue = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Width = 200,
                IsSnapToTickEnabled = true,
                TickFrequency = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            var transparencyLabel = new TextBlock { Width = 44, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // Click is raised by user interaction, not by the refresher setting IsChecked, so this
            // handler needs no refreshing check of its own.
            transparencyChecked.Click += (_, _) => { overrides.HasTransparency = transparencyChecked.IsChecked == true; transparencyValue.IsEnabled = overrides.HasTransparency; RaiseChanged(); };
            // The label follows the slider on every change, but the model and listeners follow
            // only user moves; the slider snaps to steps of 5 between 0 and 100.
            transparencyValue.ValueChanged += (_, _) =>
            {
                transparencyLabel.Text = (int)transparencyValue.Value + " %";
                if (!refreshing)
                {
                    overrides.Transparency = (int)transparencyValue.Value;
                    RaiseChanged();
                }
            };
            refreshers.Add(() =>
            {
                transparencyChecked.IsChecked = overrides.HasTransparency;
                // Setting Value here fires ValueChanged, which updates the label but skips the
                // model because refreshing is set.
                transparencyValue.Value = overrides.Transparency;
                transparencyValue.IsEnabled = overrides.HasTransparency;
                transparencyLabel.Text = overrides.Transparency + " %";
            });
            Children.Add(CreateRow("Surface transparency", transparencyChecked, transparencyValue, transparencyLabel));
            var halftoneChecked = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Width = 24 };
            halftoneChecked.Click += (_, _) => { overrides.Halftone = halftoneChecked.IsChecked == true; RaiseChanged(); };
            refreshers.Add(() => halftoneChecked.IsChecked = overrides.Halftone);
            Children.Add(CreateRow("Halftone", halftoneChecked));
        }

        public void LoadSettings(GraphicOverride settings)
        {
            overrides = settings ?? new GraphicOverride();
            RefreshAll();
        }

        private void RefreshAll()
        {
            refreshing = true;
            foreach (var refresh in refreshers)
            {
                refresh();
            }

            refreshing = false;
        }

        private void RaiseChanged()
        {
            if (!refreshing)
            {
                changed?.Invoke();
            }
        }

        private FrameworkElement CreateWeightRow(string label, Func<LayerOverride> getItem)
        {
            var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Width = 24 };
            var swatch = SwatchButton();
            var weight = new ComboBox
            {
                ItemsSource = WeightChoices,
                Width = 110,
                Height = 24,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The checkbox enables or disables the colour and weight controls together with the
            // layer.
            check.Click += (_, _) => { getItem().Enabled = check.IsChecked == true; swatch.IsEnabled = weight.IsEnabled = getItem().Enabled; RaiseChanged(); };
            swatch.Click += (_, _) => PickColor(getItem(), swatch);
            weight.SelectionChanged += (_, _) =>
            {
                if (!refreshing)
                {
                    // SelectedIndex is -1 when nothing is selected, which Math.Max also maps to
                    // weight 0; otherwise index n gives weight n.
                    var item = getItem();
                    item.Weight = Math.Max(0, weight.SelectedIndex);  // "No override" → 0, weights 1..16
                    RaiseChanged();
                }
            };
            refreshers.Add(() =>
            {
                var item = getItem();
                check.IsChecked = item.Enabled;
                SetSwatchColor(swatch, item.Color);
                // Clamps the stored weight into 0..16 for display only, e.g. weight 20 shows as 16
                // and -3 as "No override"; the model value is not changed.
                weight.SelectedIndex = Math.Max(0, Math.Min(WeightChoices.Length - 1, item.Weight));
                swatch.IsEnabled = weight.IsEnabled = item.Enabled;
            });
            return CreateRow(label, check, swatch, new TextBlock { Text = "  weight", Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center }, weight);
        }

        private FrameworkElement CreateTypeRow(string label, Func<LayerOverride> getItem)
        {
            var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Width = 24 };
            var swatch = SwatchButton();
            var pattern = new ComboBox
            {
                ItemsSource = patternNames,
                Width = 220,
                Height = 24,
                Margin = new Thickness(8, 0, 0, 0),
                IsTextSearchEnabled = true
            };
            check.Click += (_, _) => { getItem().Enabled = check.IsChecked == true; swatch.IsEnabled = pattern.IsEnabled = getItem().Enabled; RaiseChanged(); };
            swatch.Click += (_, _) => PickColor(getItem(), swatch);
            pattern.SelectionChanged += (_, _) =>
            {
                // Only string selections are written; a null selection leaves the pattern name as
                // it was.
                if (!refreshing && pattern.SelectedItem is string v)
                {
                    getItem().PatternName = v;
                    RaiseChanged();
                }
            };
            refreshers.Add(() =>
            {
                var item = getItem();
                check.IsChecked = item.Enabled;
                SetSwatchColor(swatch, item.Color);
                // A name not in the list shows the first pattern; because refreshing is set, that
                // selection is not written back, so a non-empty unknown name stays in the model.
                pattern.SelectedItem = patternNames.Contains(item.PatternName) ? item.PatternName : patternNames.FirstOrDefault();
                // An empty name is filled in the model itself, with the first pattern or "<Solid
                // fill>" when the list is empty, without raising changed.
                if (string.IsNullOrEmpty(item.PatternName))
                {
                    item.PatternName = patternNames.FirstOrDefault() ?? "<Solid fill>";
                }

                swatch.IsEnabled = pattern.IsEnabled = item.Enabled;
            });
            return CreateRow(label, check, swatch, pattern);
        }

        private void PickColor(LayerOverride item, Button swatch)
        {
            if (!ShowColorDialog(item.Color, out var colour))
            {
                return;
            }

            // Updates only this swatch rather than running RefreshAll, then notifies listeners
            // directly since no refresh is in progress.
            item.Color = colour;
            SetSwatchColor(swatch, colour);
            changed?.Invoke();
        }

        public static bool ShowColorDialog(int current, out int result)
        {
            // Preset to current so a cancelled dialog returns false with the colour unchanged; the
            // dialog is disposed when the method exits.
            result = current;
            using var dialog = new ColorSelectionDialog { OriginalColor = GraphicOverride.ToRevitColor(current) };
            if (dialog.Show() != ItemSelectionDialogResult.Confirmed)
            {
                return false;
            }

            Color selected = dialog.SelectedColor;
            // Converted back into the packed integer form the layers store.
            result = GraphicOverride.ToColorValue(selected);
            return true;
        }

        /// <summary>
        /// Unpacks an integer colour as 0xRRGGBB, ignoring bits above the lowest 24; e.g. 0x336699
        /// gives red 0x33, green 0x66, blue 0x99.
        /// </summary>
        public static Brush ToBrush(int colour) => new SolidColorBrush(System.Windows.Media.Color.FromRgb(
            (byte)((colour >> 16) & 0xFF), (byte)((colour >> 8) & 0xFF), (byte)(colour & 0xFF)));

        private static Button SwatchButton() => new Button { Width = 56, Height = 22, BorderBrush = Brushes.Gray, ToolTip = "Choose the colour" };

        private static void SetSwatchColor(Button swatch, int colour) => swatch.Background = ToBrush(colour);

        /// <summary>
        /// Lays the controls out left to right in one horizontal panel and hands it to
        /// DialogHelpers with the label.
        /// </summary>
        private static FrameworkElement CreateRow(string label, params FrameworkElement[] controls)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var control in controls)
            {
                row.Children.Add(control);
            }

            return DialogHelpers.CreateLabeledRow(label, row);
        }

        /// <summary>
        /// The index in this list equals the stored weight: index 0 means no override (weight 0),
        /// and indices 1 to 16 are weights 1 to 16.
        /// </summary>
        private static readonly string[] WeightChoices = ["No override", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15", "16"];
    }
}
