/*
 * A modal dialog that edits a working copy of section-cut settings and reports live edits through
 * an optional callback. The plane radio buttons, position slider and slice text box write into
 * that copy from their handlers, and each calls Refresh, which invokes the callback and updates
 * the offset readout. Choosing a plane also resets the position and rebuilds the slider range. The
 * handlers do nothing until the constructor sets loading to true at its end, and RebuildRange
 * clears that flag while it moves the slider. Show returns the dialog only when ShowDialog reports
 * true, which Place sets after Validate passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

public sealed class SectionCutDialog : Window
{
    private readonly RadioButton[] planeButtons = new RadioButton[3];
    private readonly Slider offsetBox = new()
    {
        Width = 260, VerticalAlignment = VerticalAlignment.Center,
        SmallChange = 10, LargeChange = 100, IsMoveToPointEnabled = true,
    };
    private readonly TextBlock offsetReadout = new() { Width = 90, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBox sliceBox = new() { Width = 70, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox alignBox = new() { Content = "Turn the view to look straight at the cut", Margin = new Thickness(0, 8, 0, 0) };
    private readonly Action<SectionSettings>? onChange;
    /// <summary>
    /// False while the constructor builds the controls and while RebuildRange moves the slider;
    /// every handler returns early when it is false, so those changes neither write into Settings
    /// nor fire the callback.
    /// </summary>
    private bool loading;

    public SectionSettings Settings { get; private set; }
    public bool Accepted { get; private set; }

    private SectionCutDialog(SectionSettings p, Action<SectionSettings>? onChange)
    {
        // Copy is a MemberwiseClone, so the scalar fields are independent of p, but the PlaneNames
        // and PositionLimits arrays are the same instances as p's.
        Settings = p.Copy();
        this.onChange = onChange;

        DialogHelpers.ConfigureDialogWindow(this, "Section 3D", 480);
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };

        stack.Children.Add(new TextBlock
        {
            Text = "The orange plane in the view is the cut. Choose it, slide it, then Apply: the current 3D view is cut there (its section box). Ctrl+Z puts it back.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 8),
        });

        stack.Children.Add(DialogHelpers.CreateHeading("Cut"));
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one i across iterations, so capturing i directly would give 3 in
            // every handler.
            int index = i;
            planeButtons[i] = new RadioButton
            {
                Content = p.PlaneNames[i], GroupName = "plane",
                Margin = new Thickness(0, 3, 0, 3), FontWeight = FontWeights.SemiBold,
            };
            planeButtons[i].Checked += (_, _) =>
            {
                if (!this.loading) return;
                Settings.PlaneIndex = index;
                // A newly chosen plane starts at position 0, so RebuildRange below recentres the
                // slider.
                Settings.Position = 0;
                Accepted = false;
                Refresh(rebuild: true);
            };
            stack.Children.Add(planeButtons[i]);
        }

        stack.Children.Add(DialogHelpers.CreateHeading("Position"));
        var offsetRow = new StackPanel { Orientation = Orientation.Horizontal };
        offsetRow.Children.Add(offsetBox);
        offsetRow.Children.Add(offsetReadout);
        stack.Children.Add(offsetRow);

        var place = new Button
        {
            Content = "Place with the mouse…",
            Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "Move the mouse over the view: the plane follows; click to place it.",
        };
        place.Click += Place;
        stack.Children.Add(place);

        stack.Children.Add(DialogHelpers.CreateHeading("Slice"));
        var sliceRow = new StackPanel { Orientation = Orientation.Horizontal };
        sliceRow.Children.Add(new TextBlock { Text = "± ", VerticalAlignment = VerticalAlignment.Center });
        sliceRow.Children.Add(sliceBox);
        sliceRow.Children.Add(new TextBlock { Text = LengthUnits.CurrentSuffix() + " each side of the cut", Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(sliceRow);

        stack.Children.Add(alignBox);

        stack.Children.Add(DialogHelpers.CreateDialogButtons(this, "Apply", RevitValidate));

        Content = stack;
        // This fires Checked, but loading is still false, so Settings is left as given; PlaneIndex
        // must be 0 to 2 or the array index throws.
        planeButtons[Settings.PlaneIndex].IsChecked = true;
        RebuildRange();
        sliceBox.Text = LengthUnits.FormatLength(Settings.SliceThickness);
        alignBox.IsChecked = Settings.AlignViewToCut;

        offsetBox.ValueChanged += (_, _) =>
        {
            if (!loading) return;
            // Snaps to multiples of 10 with banker's rounding: 137 gives 140, while 125 gives
            // 12.5, which rounds to 12 and so 120.
            Settings.Position = Math.Round(offsetBox.Value / 10.0) * 10;
            Refresh(rebuild: false);
        };
        sliceBox.TextChanged += (_, _) => Refresh(rebuild: false);

        loading = true;
    }

    public static SectionCutDialog? Show(nint owner, SectionSettings p, Action<SectionSettings>? onChange)
    {
        var dlg = new SectionCutDialog(p, onChange);
        // Sets the native owner handle on the WPF window; the helper object is not kept.
        new System.Windows.Interop.WindowInteropHelper(dlg) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }

    private void RebuildRange()
    {
        bool was = loading;
        loading = false;
        // The range is widened to include the current position, so limits of -1000 to 1000 with
        // position 1200 give a maximum of 1200.
        offsetBox.Minimum = Math.Min(Settings.PositionLimits[0], Settings.Position);
        offsetBox.Maximum = Math.Max(Settings.PositionLimits[1], Settings.Position);
        offsetBox.Value = Settings.Position;
        offsetReadout.Text = OffsetText(Settings.Position);
        loading = was;
    }

    private void Refresh(bool rebuild)
    {
        if (!loading) return;
        // Text that fails to parse, or a value under 10, leaves the previous thickness in place
        // while typing.
        if (LengthUnits.TryParseLength(sliceBox.Text, out double slice) && slice >= 10)
            Settings.SliceThickness = slice;

        // The callback receives the live Settings instance, not a copy.
        onChange?.Invoke(Settings);

        if (rebuild) RebuildRange();
        offsetReadout.Text = OffsetText(Settings.Position);
    }

    /// <summary>
    /// A sign is shown only beyond half a unit: -437.6 gives "-" plus the formatted 438, and 0.3
    /// gives no sign and 0.
    /// </summary>
    private static string OffsetText(double offset)
        => (offset > 0.5 ? "+" : offset < -0.5 ? "-" : "") + LengthUnits.FormatLengthWithUnit(Math.Round(Math.Abs(offset)));

    private bool Validate()
    {
        if (!LengthUnits.TryParseLength(sliceBox.Text, out double slice) || slice < 10)
        {
            MessageBox.Show(this,
                "The slice is a length in " + LengthUnits.UnitDescription() + ", 10 mm (3/8\") or more.", Title);
            return false;
        }

        Settings.SliceThickness = slice;
        // The checkbox has no handler, so its state reaches Settings only here.
        Settings.AlignViewToCut = alignBox.IsChecked == true;
        return true;
    }

    private void Place(object sender, RoutedEventArgs e)
    {
        if (!Validate())
            return;

        Accepted = true;
        DialogResult = true;
    }

    private bool RevitValidate() => Validate();
}
