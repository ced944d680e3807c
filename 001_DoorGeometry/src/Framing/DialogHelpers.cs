using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Framing;

/// <summary>Shared mechanics for the configuration dialogs.</summary>
internal static class DialogHelpers
{
    /// <summary><c>TextBlock</c> group header.</summary>
    public static TextBlock CreateHeading(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, FontSize = 14,
        Margin = new Thickness(0, 10, 0, 6)
    };

    /// <summary>Width of the fixed label column.</summary>
    private const double LabelColumnWidth = 150;

    public static FrameworkElement CreateLabeledText(string label, string text) =>
        DialogHelpers.CreateLabeledRow(label, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

    /// <summary>Label + control row: the label in a fixed first column.</summary>
    public static FrameworkElement CreateLabeledRow(string label, FrameworkElement control)
    {
        Grid grid = new() { Margin = new Thickness(0, 2, 0, 2) };
        // This width matches LabelColumnWidth, so labels in separate rows line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        TextBlock labelBlock = new() { Text = label, Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center };
        // The label stays in column 0 by default, and the control takes the remaining width.
        Grid.SetColumn(control, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>Warning line (orange text).</summary>
    public static TextBlock CreateWarningText(string text) => new()
    {
        Text = "⚠ " + text, Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>Drop-down with the items; the pre-selection = <paramref name="selected"/>.</summary>
    public static ComboBox CreateComboBox<T>(System.Collections.Generic.IEnumerable<T> items, T selected)
    {
        // The items are copied with ToList so the list is read only once. The pre-selection only
        // takes effect if the selected value equals one of the items; otherwise nothing is
        // selected.
        ComboBox comboBox = new() { ItemsSource = items.ToList(), SelectedItem = selected, Margin = new Thickness(0, 2, 0, 2) };
        return comboBox;
    }

    /// <summary>Single-line entry field (parameter name, view template…).</summary>
    public static TextBox CreateTextBox(string text) => new()
    {
        Text = text, Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>OK + Cancel buttons at the bottom right. <paramref name="confirmLabel">confirm label</paramref>, <paramref name="validator">validation before closing (false = stay open)</paramref>.</summary>
    public static FrameworkElement CreateDialogButtons(Window dialog, string confirmLabel, System.Func<bool> validator)
    {
        Button okButton = new() { Content = confirmLabel, IsDefault = true, MinWidth = 100, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0) };
        Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 80, Padding = new Thickness(8, 3, 8, 3) };
        okButton.Click += (sender, e) =>
        {
            // A null validator closes the dialog directly; a validator that returns false leaves
            // it open, so it can show its own message and keep the user's input.
            if (validator == null || validator())
            {
                // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then
                // returns true. Cancel needs no handler, because IsCancel closes the window with a
                // false result.
                dialog.DialogResult = true;
            }
        };
        StackPanel panel = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(okButton);
        panel.Children.Add(cancelButton);
        return panel;
    }

    /// <summary>Set up the dialog window (fixed width, height fit to the content).</summary>
    public static void ConfigureDialogWindow(Window dialog, string title, double width)
    {
        dialog.Title = title;
        dialog.Width = width;
        // The width stays fixed while the height follows the rows, so adding rows to a dialog
        // needs no size change here.
        dialog.SizeToContent = System.Windows.SizeToContent.Height;
        dialog.ResizeMode = ResizeMode.NoResize;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowInTaskbar = false;
    }

    /// <summary>Display with one decimal (Revit internal length → display value).</summary>
    public static string FormatOneDecimal(double value) => WindowGeometry.LengthUnits.FormatMillimetres(App.Commands.UnitConversion.FromInternalMillimeters(value), "0.0");

    /// <summary>Input field string (comma or period as the decimal separator) → decimal value.</summary>
    public static bool TryParseDecimal(string text, out double value)
    {
        // Mapping ',' to '.' and parsing with the invariant culture accepts either separator on
        // any system, so "12,5" and "12.5" both give 12.5. Thousands separators are not supported:
        // "1,234.5" becomes "1.234.5" and fails.
        return double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value);
    }
}
