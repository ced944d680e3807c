using System.Globalization;
using System.Linq;
using System.Windows;
using RevitBoard.Storage;

namespace RevitBoard.Ui;

/// <summary>Settings, in tabs: General, Viewpoints, Marker.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Width 0 stands for "As on screen". Index 3 (1920 px) is the fallback pick when a saved width
    /// is not in this list.
    /// </summary>
    private static readonly (string Label, int Width)[] Sizes =
    {
        ("As on screen", 0), ("1280 px", 1280), ("1600 px", 1600),
        ("1920 px", 1920), ("2560 px", 2560),
    };
    /// <summary>The marker colours: red, orange, magenta, yellow, blue, green.</summary>
    private static readonly (string Name, string Hex)[] Colours =
    {
        ("Red", "#E62828"), ("Orange", "#F07A12"), ("Magenta", "#D62AD0"),
        ("Yellow", "#F2C511"), ("Blue", "#1E7BE6"), ("Green", "#22A447"),
    };

    /// <summary>
    /// The hex text of the chosen marker colour. It may hold any text loaded from settings, and it
    /// is saved back unchanged even when it does not parse.
    /// </summary>
    private string _marker;

    /// <summary>
    /// Opens the tool's settings over its own window, in the same mode (no Revit needed).
    /// <paramref name="tab"/> names the page to open: "Viewpoints", "Marker", or "General" (the default).
    /// </summary>
    public static bool Open(Window owner, string tab = null)
    {
        // The hook replaces the dialog entirely, and its result is returned as the dialog's
        // result.
        if (OpenHook != null) return OpenHook(owner, tab);
        var win = new SettingsWindow();
        // WPF refuses an Owner that has never been shown, so a hidden owner gets a centred dialog
        // instead. Topmost is copied so the dialog is not hidden behind a pinned owner.
        if (owner != null && owner.IsVisible) { win.Owner = owner; win.Topmost = owner.Topmost; }
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A tag that matches no tab falls back to the first tab. A null tag keeps the first tab
        // from the XAML.
        if (tab != null)
            win._tabs.SelectedItem = win._tabs.Items.Cast<System.Windows.Controls.TabItem>()
                .FirstOrDefault(t => (string)t.Tag == tab) ?? win._tabs.Items[0];
        return win.ShowDialog() == true;
    }

    /// <summary>Opens the settings from Revit's ribbon, owned by the given Revit window.</summary>
    public static void OpenFromRevit(System.IntPtr revit)
    {
        var win = new SettingsWindow();
        if (revit != System.IntPtr.Zero)  // owned by Revit's window so it stays with Revit
            new System.Windows.Interop.WindowInteropHelper(win).Owner = revit;
        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
    }

    /// <summary>When set, <see cref="Open"/> hands the owner and start tab to it instead of showing this dialog.
    /// Null leaves the own-window dialog.</summary>
    public static System.Func<System.Windows.Window, string, bool> OpenHook;

    public SettingsWindow()
    {
        InitializeComponent();
        OwnerFocus.Attach(this);  // on closing, the focus goes back to the owner
        Theme.ApplyTool(this, Theme.ToolIsDark());  // the General theme choice follows the tool's theme

        _sizes.ItemsSource = Sizes.Select(s => s.Label).ToList();
        // The colour strip of the Marker tab, built from the marker colours.
        foreach (var (name, hex) in Colours)
        {
            var swatch = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            var button = new System.Windows.Controls.Button
            {
                Style = (System.Windows.Style)FindResource("Swatch"),
                Width = 28, Height = 28, ToolTip = name, Tag = hex,
                Content = new System.Windows.Controls.Border
                    { Width = 18, Height = 18, CornerRadius = new System.Windows.CornerRadius(9), Background = swatch },
            };
            // A click only changes the dialog's state; nothing is stored until Save.
            button.Click += (_, _) => { _marker = hex; UpdatePreview(); };
            _swatches.Children.Add(button);
        }
        _opacity.ValueChanged += (_, _) => UpdatePreview();
        // This runs after the swatches and the slider handler exist, because setting the slider
        // value raises ValueChanged and UpdatePreview walks the swatches.
        Apply(LorreNiaSettings.Load(), BoardSettings.Load());
    }

    /// <summary>
    /// For example, 5000 gives "5000" and 0.5 gives "0.5", always with a point whatever the user's
    /// culture.
    /// </summary>
    private static string F0(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private void Apply(LorreNiaSettings fc, BoardSettings gen)
    {
        // Only "Dark", in any case, checks Dark. Null, "Light", "System" or anything else shows
        // Light, the same rule ToolIsDark uses.
        _light.IsChecked = !string.Equals(gen.ToolTheme, "Dark", System.StringComparison.OrdinalIgnoreCase);
        _dark.IsChecked = _light.IsChecked != true;
        _userName.Text = gen.DisplayName ?? "";

        LoadViewpoints(fc);
        LoadMarker(fc);
    }

    /// <summary>The Viewpoints tab; also applied on its own when its Defaults button is clicked.</summary>
    private void LoadViewpoints(LorreNiaSettings fc)
    {
        var pick = System.Array.FindIndex(Sizes, s => s.Width == fc.PictureMaxWidth);
        // A saved width that is not offered, for example 1024, shows 1920 px.
        _sizes.SelectedIndex = pick < 0 ? 3 : pick;
        _delay.Text = fc.CaptureDelayMs.ToString(CultureInfo.InvariantCulture);
        // Any start tab other than "Table", null included, starts with List.
        _listStart.IsChecked = fc.StartTab != "Table";
        _tableStart.IsChecked = fc.StartTab == "Table";
    }

    /// <summary>The Marker tab; also applied on its own when its Defaults button is clicked.</summary>
    private void LoadMarker(LorreNiaSettings fc)
    {
        // The colour is set before the slider so the ValueChanged repaint already uses it.
        _marker = fc.MarkerColor;
        // Clamped to the slider's range, so a saved 5 shows 10 and a saved 150 shows 100.
        _opacity.Value = System.Math.Max(10, System.Math.Min(100, fc.MarkerOpacityPercent));
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        System.Windows.Media.Color c;
        // A null or unparseable colour throws in ConvertFromString, and the preview then shows
        // red.
        try { c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_marker); }
        catch { c = System.Windows.Media.Colors.Red; }
        // Alpha is 255 * visible / 100 in integer maths, so 50 gives 127, 10 gives 25 and 100
        // gives 255.
        int visible = (int)_opacity.Value;
        _opacityText.Text = $"{visible} %  ({100 - visible} % see-through)";
        _preview.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb((byte)(255 * visible / 100), c.R, c.G, c.B));
        _preview.BorderBrush = new System.Windows.Media.SolidColorBrush(c);
        // The swatch whose hex matches the marker, ignoring case, gets the checked brush. A colour
        // outside the strip highlights none.
        foreach (System.Windows.Controls.Button b in _swatches.Children)
            b.Background = string.Equals((string)b.Tag, _marker, System.StringComparison.OrdinalIgnoreCase)
                ? (System.Windows.Media.Brush)FindResource("CheckedBrush")
                : System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>Reads the Viewpoints fields; null when the delay is not a sensible number.</summary>
    private LorreNiaSettings ReadLorreNia()
    {
        // Fields this dialog does not show keep their saved values.
        var fc = LorreNiaSettings.Load().Copy();  // each tab saves only its own fields
        // A failed check returns null before anything is changed.
        if (!TryDouble(_delay, 0, 5000, "Viewpoints", out double delay)) return null;
        // With no selection (index -1), index 0 is used, which means "As on screen".
        fc.PictureMaxWidth = Sizes[System.Math.Max(0, _sizes.SelectedIndex)].Width;
        // A fractional delay is cut, not rounded, so 250.9 becomes 250.
        fc.CaptureDelayMs = (int)delay;
        fc.StartTab = _tableStart.IsChecked == true ? "Table" : "List";
        fc.MarkerColor = _marker;
        fc.MarkerOpacityPercent = (int)_opacity.Value;
        return fc;
    }

    private void OkSave_Click(object s, RoutedEventArgs e)
    {
        var fc = ReadLorreNia();
        // An invalid delay leaves the dialog open, and neither settings file is written.
        if (fc == null) return;

        var gen = BoardSettings.Load();
        bool darkTheme = _dark.IsChecked == true;
        // This has to be read before gen.Save, because ToolIsDark reads the saved settings and
        // would then always match. SetToolTheme saves the theme again and raises the repaint.
        bool themeChanged = Theme.ToolIsDark() != darkTheme;
        // A blank name is stored as null, and other names are stored trimmed.
        gen.DisplayName = string.IsNullOrWhiteSpace(_userName.Text) ? null : _userName.Text.Trim();
        gen.ToolTheme = darkTheme ? "Dark" : "Light";
        gen.Save();
        fc.Save();
        // The tool-wide theme everything reads: the RevitBoard settings plus the open windows' repaint.
        if (themeChanged) Theme.SetToolTheme(darkTheme);
        Log.Write($"settings saved: picture {fc.PictureMaxWidth}, delay {fc.CaptureDelayMs}, start {fc.StartTab}, " +
                  $"marker {fc.MarkerColor} {fc.MarkerOpacityPercent} %");
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Puts the open tab back to its stock values; nothing is saved until Save.</summary>
    private void Reset_Click(object s, RoutedEventArgs e)
    {
        // General has no stock object, so it only resets the two fields by hand. A tab with no
        // known tag resets nothing.
        var fc = new LorreNiaSettings();  // every field back to its stock value
        switch ((_tabs.SelectedItem as System.Windows.Controls.TabItem)?.Tag as string)
        {
            case "General":
                _light.IsChecked = true;                // the tool's light look
                _userName.Text = "";                    // display name cleared
                break;
            case "Viewpoints":
                LoadViewpoints(fc);
                break;
            case "Marker":
                LoadMarker(fc);
                break;
        }
    }

    /// <summary>Reads a number; shows a message and opens the right tab when it is not in range.</summary>
    private bool TryDouble(System.Windows.Controls.TextBox box, double min, double max, string tabTag,
        out double value)
    {
        // Invariant culture with Float allows no thousands separator, so "250.5" parses but "1,5"
        // fails.
        bool ok = double.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Float,
                      CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        if (!ok)
        {
            // First throws if no tab carries the tag, so the tag must match one in the XAML.
            _tabs.SelectedItem = _tabs.Items.Cast<System.Windows.Controls.TabItem>().First(t => (string)t.Tag == tabTag);
            box.Focus();
            box.SelectAll();
            // The box is focused and selected first, so it is ready for retyping once the message
            // closes.
            MessageBox.Show(this, $"Type a number from {F0(min)} to {F0(max)}.",
                "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return ok;
    }
}
