/*
 * Borderless, transparent label window that shows a message near a screen point without taking
 * focus or mouse input. Create builds it and parents it to a native window. ShowAt updates the
 * text, places the label 18 units right of and below the point, and shows it on the first call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Accounts;

internal sealed class HintOverlay : Window
{
    private readonly TextBlock text;

    private HintOverlay()
    {
        text = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold };
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        // WPF accepts AllowsTransparency only with WindowStyle None, which is set above, and only
        // before the window is first shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 38, 50, 56)),
            CornerRadius = new(4),
            Padding = new(8, 3, 8, 4),
            Child = text
        };
    }

    public static HintOverlay Create(nint owner)
    {
        var window = new HintOverlay();
        new WindowInteropHelper(window) { Owner = owner };

        return window;
    }

    public void ShowAt(string message, int x, int y)
    {
        text.Text = message;
        var from = IsVisible ? PresentationSource.FromVisual(this) : null;
        // The device-to-WPF scale comes from the window's composition target, which is read only
        // while the window is visible. The first call therefore uses 1.0. At 150% DPI, later calls
        // multiply by about 0.667.
        var scale = from?.CompositionTarget is not null ? from.CompositionTarget.TransformFromDevice.M11 : 1.0;
        Left = (x + 18) * scale;
        Top = (y + 18) * scale;
        if (!IsVisible) Show();
    }
}
