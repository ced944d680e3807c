/*
 * Builds a modal WPF dialog for one PointRecord: the point in four coordinate systems, its level
 * and height, and details of its point cloud. The constructor lays out the whole window once. Each
 * value box is registered in _format with a closure that formats its value. Render calls every
 * closure again, so changing the unit combo only updates _unitId, re-renders, and stores the
 * choice in FitSettings. All lengths go through Length, which picks a fixed format or a Revit
 * formatter from _unitId. "Copy all" puts a tab-separated summary in the current unit on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Commands;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

/// <summary>
/// Point Info - shows where a point is: the same point written in every
/// coordinate system Revit defines, the level below it and the point cloud
/// it was picked on.
/// </summary>
public sealed class PointInfoWindow : Window
{
    /// <summary>The unit, in the ORDER they are listed in <see cref="UnitNames"/>.</summary>
    private static readonly string[] UnitChoiceIds =
    [ "Project", "mm", "m", "ft", "ft-in", "in" ];
    /// <summary>
    /// Parallel to UnitChoiceIds: the combo shows these names, and its SelectedIndex is the only
    /// link back to an id.
    /// </summary>
    private static readonly string[] UnitNames =
    {
        "Project units", "Millimetres (mm)", "Metres (m)", "Feet (ft)",
        "Feet and inches (ft-in)", "Inches (in)"
    };
    private static readonly Brush Border = new SolidColorBrush(Color.FromRgb(0xE1, 0xE4, 0xE8));
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(0xF3, 0xF5, 0xF7));
    private static readonly Brush HotSlot = new SolidColorBrush(Color.FromRgb(0xEE, 0xF5, 0xFF));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x5F, 0x67, 0x70));

    private readonly Autodesk.Revit.DB.Document _doc;
    private readonly PointRecord _record;
    private readonly FitSettings _settings;
    private readonly ComboBox _unit;

    /// <summary>
    /// Every value box in the window and the function that formats it. Each
    /// function re-reads the current unit every time it is called.
    /// </summary>
    private readonly List<KeyValuePair<TextBox, Func<string>>> _format = new();

    /// <summary>
    /// One of UnitChoiceIds. Length reads it on every call, so it decides the unit of every box on
    /// the next Render.
    /// </summary>
    private string _unitId;

    /// <summary>
    /// Opens the window. <paramref name="settings"/> remembers the chosen unit for
    /// next time, so the reader only has to pick it once.
    /// </summary>
    public static void Show(nint hwndParent, Autodesk.Revit.DB.Document doc,
        PointRecord record, FitSettings settings)
    {
        var window = new PointInfoWindow(doc, record, settings);
        // Sets the owner from a raw window handle, which is how a WPF dialog is parented to a
        // non-WPF window; the helper object itself is not kept.
        new System.Windows.Interop.WindowInteropHelper(window) { Owner = hwndParent };
        window.ShowDialog();
    }

    private PointInfoWindow(Autodesk.Revit.DB.Document doc, PointRecord record, FitSettings settings)
    {
        _doc = doc;
        _record = record;
        _settings = settings;

        // Never ends up drawing a blank unit.
        var saved = Array.IndexOf(UnitChoiceIds, settings.PointInfoUnits);
        // An unknown or missing saved id gives IndexOf -1, so the index falls back to 0,
        // "Project".
        _unitId = UnitChoiceIds[saved < 0 ? 0 : saved];

        DialogHelpers.ConfigureDialogWindow(this, "Point Info - point " + record.PointNumber, 720);
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;

        var root = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };

        var top = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
        var units = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        units.Children.Add(new TextBlock
        {
            Text = "Units", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        // The combo is filled with display names, not ids, so later code maps its index through
        // UnitChoiceIds.
        units.Children.Add(_unit = new ComboBox { Width = 190, ItemsSource = UnitNames });
        // Added before the title so that the title, as the panel's last child, fills the space
        // left of the unit picker.
        DockPanel.SetDock(units, Dock.Right);
        top.Children.Add(units);
        top.Children.Add(new TextBlock
        {
            Text = "Point " + record.PointNumber, FontSize = 18, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        root.Children.Add(top);

        root.Children.Add(Section("Coordinates"));

        var grid = new Grid();
        // A fixed 190-wide label column, then three star columns that share the rest equally for
        // X, Y and Z.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        for (var axis = 0; axis < 3; axis++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var row = 0;
        // The header takes row 0 and the coordinate rows take 1 to 4; Wrap draws a top line only
        // from index 2, because row 1 already sits under the header's bottom border.
        HeaderRow(grid, row++, "", "X  ·  East", "Y  ·  North", "Z  ·  Elevation");

        // Only this row gets the highlight background and semibold numbers.
        Row(grid, row++, "Real coordinates", "point cloud file, as in ReCap",
            record.RealCoordinates, HotSlot, true);
        Row(grid, row++, "Survey", "shared coordinates", record.SurveyCoordinates, null, false);
        Row(grid, row++, "Project Base Point", null, record.ProjectBasePoint, null, false);
        Row(grid, row++, "Internal Origin", null, record.InternalOrigin, null, false);

        root.Children.Add(new Border
        {
            BorderBrush = Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Child = grid
        });
        root.Children.Add(new TextBlock
        {
            Text = "Real coordinates are the point's coordinates in the point cloud " +
                   "file itself (those ReCap shows), wherever the cloud is placed in Revit.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = Muted,
            Margin = new Thickness(2, 6, 0, 0)
        });

        root.Children.Add(Section("Level"));
        if (record.LevelBelow != null)
            root.Children.Add(Line("Level below", () => record.LevelBelow));
        if (record.HeightAboveLevel.HasValue)
            root.Children.Add(Line(record.IsUnderLowestLevel
                ? "Height (under the lowest level)" : "Height above it",
                () => string.Concat(record.HeightAboveLevel.Value >= 0 ? "+" : "-",
                                    Length(Math.Abs(record.HeightAboveLevel.Value)))));
        // Without a level this message is added after any height line.
        if (record.LevelBelow == null)
            root.Children.Add(Line("Level below", () => "no level in the project"));

        root.Children.Add(Section("Point cloud"));
        root.Children.Add(Line("Name", () => record.CloudName ?? "-"));
        // Skipped when the path is empty or equals the cloud name, so the same text is not shown
        // twice.
        if (!string.IsNullOrEmpty(record.FilePath) && record.FilePath != record.CloudName)
            root.Children.Add(Line("File", () => record.FilePath!));
        if (!string.IsNullOrEmpty(record.CoordinateSystem))
            root.Children.Add(Line("Coordinate system", () => record.CoordinateSystem!));
        root.Children.Add(Line("Nearest scanned point",
            () => record.NearestDistance.HasValue
                ? string.Concat(Length(record.NearestDistance.Value), " away")
                : "none within " + Length(UnitConversion.ToInternalMillimeters(30)) +
                  " (the point lies on the surface fitted under the cursor)"));
        if (record.NearestDistance.HasValue)
        {
            var rgb = record.ColorRgb;
            // Red is in the lowest byte: 0x336699 gives red 0x99, green 0x66, blue 0x33.
            var red = rgb & 0xFF;
            var green = (rgb >> 8) & 0xFF;
            var blue = (rgb >> 16) & 0xFF;
            // The three numbers are fixed at this point, so this row's text does not change with
            // the unit, though it is still in _format.
            var colourRow = Line("Colour (RGB)", () => string.Format("{0}, {1}, {2}", red, green, blue));
            ((Grid)colourRow).Children.Add(SwatchAt(Color.FromRgb((byte)red, (byte)green, (byte)blue)));
            root.Children.Add(colourRow);
        }

        var copy = new Button
        {
            Content = "Copy all", MinWidth = 90, Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Copies every value as text. Any value can also be selected with the mouse and copied (Ctrl+C)."
        };
        copy.Click += delegate { CopyAll(); };
        var close = new Button
        {
            Content = "Close", IsCancel = true, IsDefault = true, MinWidth = 90,
            Padding = new Thickness(10, 4, 10, 4),
            ToolTip = "Closes this window; Point Info waits for the next point (Esc in the view to stop)."
        };
        close.Click += delegate { Close(); };
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { copy, close }
        });

        Content = root;

        // Set before SelectionChanged is subscribed, so the initial selection neither renders
        // twice nor saves the settings again.
        _unit.SelectedIndex = Array.IndexOf(UnitChoiceIds, _unitId);
        _unit.SelectionChanged += delegate
        {
            // A cleared selection gives -1, which Max turns into 0, "Project".
            _unitId = UnitChoiceIds[Math.Max(0, _unit.SelectedIndex)];
            // Rendering comes first so that a failed save cannot stop the display from updating;
            // save errors are only logged.
            Render();
            try {
                settings.PointInfoUnits = _unitId;
                settings.Save();
            } catch (Exception ex) {
                Log.Warn("Point Info: unit not saved: " + ex.Message);
            }
        };
        // Until this first call every value box is empty.
        Render();
    }

    private static TextBlock Section(string text) =>
        new()
        {
            Text = text.ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Muted, Margin = new Thickness(2, 14, 0, 6)
        };

    private void HeaderRow(Grid g, int index, params string[] texts)
    {
        g.RowDefinitions.Add(new RowDefinition());
        // The first header cell is left-aligned and the rest right-aligned, to line up with the
        // right-aligned numbers below.
        for (var i = 0; i < texts.Length; i++)
        {
            var cell = new Border
            {
                Background = Soft, BorderBrush = Border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 6, 10, 6),
                Child = new TextBlock
                {
                    Text = texts[i],  FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Muted,
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right
                }
            };
            Grid.SetRow(cell, index);
            Grid.SetColumn(cell, i);
            g.Children.Add(cell);
        }
    }

    /// <summary>
    /// Adds one RowDefinition per call, so index must equal the number of rows already added for
    /// the cell to land on its own row.
    /// </summary>
    private void Row(Grid g, int index, string name, string? note, Autodesk.Revit.DB.XYZ? point, Brush? background, bool strong)
    {
        g.RowDefinitions.Add(new RowDefinition());
        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = name, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal });
        if (note != null)
            label.Children.Add(new TextBlock { Text = note, FontSize = 11, Foreground = Muted });
        var c0 = Wrap(label, background, index);
        Grid.SetColumn(c0, 0);
        g.Children.Add(c0);

        for (var axis = 0; axis < 3; axis++)
        {
            // These copies give each delegate its own axis; the loop variable is shared, so every
            // delegate would see its final value, 3.
            var captured = point;
            var column = axis;
            var box = Number(strong);
            box.HorizontalContentAlignment = HorizontalAlignment.Right;
            _format.Add(new KeyValuePair<TextBox, Func<string>>(box, delegate
            {
                if (captured == null) return "-";
                // Column 0 is X, 1 is Y, and anything else is Z.
                return Length(column == 0 ? captured.X : column == 1 ? captured.Y : captured.Z);
            }));
            var cell = Wrap(box, background, index);
            Grid.SetColumn(cell, axis + 1);
            g.Children.Add(cell);
        }
    }

    /// <summary>
    /// A labelled row whose value is formatted again on every render.
    /// </summary>
    private FrameworkElement Line(string key, Func<string> value)
    {
        var row = new Grid { Margin = new Thickness(2, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Label, then an Auto column that stays empty unless a swatch is added, then the value
        // taking the rest.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = key, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        var text = Number(false);
        // Overrides the Consolas from Number and wraps, because these values are free text such as
        // file paths.
        text.FontFamily = new FontFamily("Segoe UI");
        text.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(text, 2);
        row.Children.Add(text);
        _format.Add(new KeyValuePair<TextBox, Func<string>>(text, value));
        return row;
    }

    /// <summary>A small read-only, properly selectable field.</summary>
    private static TextBox Number(bool strong)
    {
        // A TextBox rather than a TextBlock, so values can be selected with the mouse and copied.
        return new TextBox
        {
            IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(0),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.IBeam
        };
    }

    /// <summary>A grid cell around a child, with the row's background and top line.</summary>
    private static Border Wrap(UIElement child, Brush? background, int index)
    {
        var cell = new Border
        {
            Background = background ?? Brushes.Transparent, BorderBrush = Border,
            BorderThickness = new Thickness(0, index > 1 ? 1 : 0, 0, 0),
            Padding = new Thickness(10, 7, 10, 7), Child = child
        };
        Grid.SetRow(cell, index);
        return cell;
    }

    /// <summary>A small colour square placed beside a row's value.</summary>
    private static FrameworkElement SwatchAt(Color color)
    {
        var swatch = new Border
        {
            Width = 16, Height = 16, Background = new SolidColorBrush(color), BorderBrush = Border,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(swatch, 1);
        return swatch;
    }

    /// <summary>
    /// Re-reads every cell for the unit now chosen. This is how switching the
    /// unit changes every number without the window being opened again.
    /// </summary>
    private void Render()
    {
        // Each delegate reads _unitId when it is called, so this alone updates every value after a
        // unit change.
        foreach (var pair in _format)
            pair.Key.Text = pair.Value();
    }

    /// <summary>
    /// Formats a length given in Revit's internal units in the unit chosen at the
    /// top. "Project" hands it to the project's own formatter.
    /// </summary>
    private string Length(double feet)
    {
        // For mm = 304.8 the branches give "304.8 mm", "0.305 m", "1.0000 ft" and "12.00 in".
        double mm = UnitConversion.FromInternalMillimeters(feet), i = mm / 25.4;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture keeps "." as the decimal point whatever the Windows locale.
        // "Project" and any other id fall through to the project formatter.
        return _unitId switch {
            "mm" => mm.ToString("0.0", inv) + " mm",
            "m" => (mm / 1000).ToString("0.000", inv) + " m",
            "ft" => (mm / 304.8).ToString("0.0000", inv) + " ft",
            "in" => i.ToString("0.00", inv) + " in",
            "ft-in" => FormatLength(feet),
            _ => Commands.DimPointFormatter.FormatLength(_doc, feet)
        };
    }

    /// <summary>
    /// Feet and inches, formatted with Revit's imperial units; plain feet if
    /// Revit cannot format it.
    /// </summary>
    private static string FormatLength(double feet)
    {
        try
        {
            // Formats with a fresh Imperial Units object, independent of the document's own unit
            // settings.
            var units = new Autodesk.Revit.DB.Units(Autodesk.Revit.DB.UnitSystem.Imperial);
            return Autodesk.Revit.DB.UnitFormatUtils.Format(
                units, Autodesk.Revit.DB.SpecTypeId.Length, feet, false);
        }
        catch (Exception)
        {
            // The same text the "ft" branch of Length produces.
            return (UnitConversion.FromInternalMillimeters(feet) / 304.8).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + " ft";
        }
    }

    private void CopyAll()
    {
        // The three axes are tab-separated and use the current unit; a missing point gives "-".
        string P(Autodesk.Revit.DB.XYZ? p) => p == null ? "-" : string.Format("X {0}\tY {1}\tZ {2}", Length(p.X), Length(p.Y), Length(p.Z));
        var text = new System.Text.StringBuilder();
        text.AppendLine("Point " + _record.PointNumber);
        text.AppendLine("Real coordinates (point cloud file)\t" + P(_record.RealCoordinates));
        text.AppendLine("Survey (shared coordinates)\t" + P(_record.SurveyCoordinates));
        text.AppendLine("Project Base Point\t" + P(_record.ProjectBasePoint));
        text.AppendLine("Internal Origin\t" + P(_record.InternalOrigin));
        // The level line is written only when both the level name and the height exist. File,
        // coordinate system, nearest distance and colour are not copied.
        if (_record.LevelBelow != null && _record.HeightAboveLevel.HasValue)
            text.AppendLine(string.Format("Level below\t{0} {1}{2}", _record.LevelBelow, _record.HeightAboveLevel.Value >= 0 ? "+" : "-",
                Length(Math.Abs(_record.HeightAboveLevel.Value))));
        text.AppendLine("Point cloud\t" + (_record.CloudName ?? "-"));
        // A clipboard failure is logged and does not reach the caller.
        try { Clipboard.SetText(text.ToString()); }
        catch (Exception ex) { Log.Warn("Point Info: copy failed: " + ex.Message); }
    }
}
