/*
 * Holds frozen brushes and two button factories that dialogs can share, so they get the same
 * accent, outline, text and warning colours and a matching pair of default and cancel buttons.
 * Each call to a factory builds a new Button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Framing;

/// <summary>The shared colours and dialog buttons of the TormeTia windows.</summary>
public static class ButtonStyles
{
    public static readonly Brush AccentBrush = Frozen(Color.FromRgb(30, 110, 230));

    public static readonly Brush OutlineBrush = Frozen(Color.FromRgb(0xC8, 0xCE, 0xD6));

    public static readonly Brush TextBrush = Frozen(Color.FromRgb(0x22, 0x2B, 0x36));

    public static readonly Brush WarningBrush = Frozen(Color.FromRgb(0xD9, 0x5B, 0x1E));

    /// <summary>The filled accent button; callers set IsDefault.</summary>
    public static Button CreateDefaultButton(string text) => new()
    {
        Content = text, MinWidth = 100, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0),
        Background = AccentBrush, Foreground = Brushes.White, BorderBrush = AccentBrush
    };

    /// <summary>The plain outlined button; callers set IsCancel.</summary>
    public static Button CreateCancelButton(string text) => new()
    {
        Content = text, MinWidth = 80, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0),
        Background = Brushes.White, Foreground = TextBrush, BorderBrush = OutlineBrush
    };

    /// <summary>
    /// Freezing makes the brush read-only, so one static instance can be used by any window and
    /// from any thread; a later attempt to change it throws.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
