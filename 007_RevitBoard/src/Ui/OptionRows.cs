/*
 * Builds small option controls for settings panels: a labelled number box that commits only
 * in-range values, a check box, a section header, a round colour swatch with a menu of twelve
 * named colours, and a popup panel toggled by a button. Builders that take a panel add their
 * control to it. Changes reach the caller only through the callback each builder is given.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RevitBoard.Ui;

public static class OptionRows
{
    /// <summary>
    /// Name and hex pairs in menu order; each hex is read by ColorConverter, and the chosen hex is
    /// what the set callback receives.
    /// </summary>
    private static readonly (string Name, string Hex)[] Colours =
    {
        ("Green", "#43A047"), ("Yellow", "#FFB300"), ("Orange", "#F5A524"), ("Red", "#E53935"),
        ("Pink", "#F06292"), ("Magenta", "#AB47BC"), ("Blue", "#3949AB"), ("Light blue", "#29B6F6"),
        ("Teal", "#00897B"), ("Brown", "#8D6E63"), ("Grey", "#9E9E9E"), ("White", "#FFFFFF"),
    };

    /// <summary>A labelled numeric box with a unit, checked and restored to <paramref name="value"/> on a bad entry.</summary>
    public static TextBox Number(Panel into, string label, double value, string unit,
        double min, double max, Action<double> set, string? tip = null, double labelWidth = 170)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var head = new TextBlock { Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, ToolTip = tip };
        // A resource reference rather than a fixed brush, so the label follows whatever TextBrush
        // the enclosing resources provide.
        head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        // The box starts with the value formatted by F, so 1.23456 shows as 1.235.
        var box = new TextBox { Width = 72, TextAlignment = TextAlignment.Right, Text = F(value), ToolTip = tip };
        var u = new TextBlock { Text = unit, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        u.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");

        // The label is docked left at a fixed width so stacked rows line up; the box and its unit
        // take the rest.
        DockPanel.SetDock(head, Dock.Left);
        dock.Children.Add(head);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        row.Children.Add(u);
        dock.Children.Add(row);

        // Commits when the box loses focus. With min 0 and max 100, typing 12.5 calls set(12.5);
        // typing 150 or abc calls nothing and the text goes back to the last kept value.
        box.LostKeyboardFocus += (_, _) =>
        {
            // The invariant culture makes the decimal separator a dot whatever the user's locale;
            // both bounds are inclusive.
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && x >= min && x <= max)
                set(x);
            else
                box.Text = F(value);                       // out of range: snap back, change nothing
            // After a good entry, value becomes the shown number, so a later bad entry snaps back
            // to 12.5 rather than to the value the row was built with.
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var kept))
                value = kept;                              // track what is shown, so a stray click does not undo it
        };
        // Enter only drops focus, which raises LostKeyboardFocus and so commits through the
        // handler above.
        box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) System.Windows.Input.Keyboard.ClearFocus(); };

        into.Children.Add(dock);
        return box;
    }

    public static CheckBox Check(Panel into, string label, bool value, Action<bool> set, string? tip = null)
    {
        var check = new CheckBox { Content = label, IsChecked = value, ToolTip = tip, Margin = new Thickness(0, 4, 0, 2) };
        // Click is raised by user interaction, not by setting IsChecked from code, so set sees
        // only user changes.
        check.Click += (_, _) => set(check.IsChecked == true);
        into.Children.Add(check);
        return check;
    }

    public static TextBlock Header(Panel into, string text, Style style)
    {
        var header = new TextBlock { Text = text, Style = style, Margin = new Thickness(0, 12, 0, 4) };
        into.Children.Add(header);
        return header;
    }

    /// <summary>
    /// Up to three decimals, invariant culture, no trailing zeros: 2.5 gives 2.5 and 0.1234 gives
    /// 0.123.
    /// </summary>
    private static string F(double d) =>
        d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A round colour swatch button; a click opens a menu of named colours.</summary>
    public static Button ColourButton(string hex, Action<string> set, string tip = "Colour")
    {
        var swatch = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

        // Paint ignores a string ColorConverter cannot read. The swatch then keeps its previous
        // background, or has none if the starting hex was bad.
        void Paint(string h)
        {
            try
            {
                swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            }
            catch
            {
            }
        }

        Paint(hex);
        var button = new Button { Content = swatch, Width = 26, Height = 24, Padding = new Thickness(0),
            ToolTip = tip, Margin = new Thickness(4, 0, 0, 0) };

        var menu = new ContextMenu();
        foreach (var (name, colour) in Colours)
        {
            var item = new MenuItem
            {
                Header = name,
                Icon = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)) },
            };
            // A menu pick repaints this swatch first, then reports the hex.
            item.Click += (_, _) =>
            {
                Paint(colour);
                set(colour);
            };
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        // A normal left click opens the colour menu anchored to the button.
        button.Click += (_, _) =>
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        return button;
    }

    /// <summary>A popup panel below <paramref name="button"/>, opened and closed by its click; the panel is returned to be filled.</summary>
    public static StackPanel Dropdown(Button button, double width = 360)
    {
        var body = new StackPanel { Margin = new Thickness(14, 10, 14, 12), Width = width };
        var frame = new Border { Child = body, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        frame.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // StaysOpen set to false lets a click elsewhere close the panel.
        var popup = new Popup { Child = frame, PlacementTarget = button, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true };
        // The popup is created outside the window's element tree. Merging the window's resources
        // into the frame lets its PanelBrush and LineBrush references find window-level brushes.
        // This flag makes the merge happen once, on the first click that finds a window.
        var themed = false;
        button.Click += (_, _) =>
        {
            var window = Window.GetWindow(button);
            if (!themed && window != null)
            {
                frame.Resources.MergedDictionaries.Add(window.Resources);
                themed = true;
            }
            // Each click flips the popup between open and closed.
            popup.IsOpen = !popup.IsOpen;
        };
        return body;
    }
}
