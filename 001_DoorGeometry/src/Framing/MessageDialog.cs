using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Framing;

/// <summary>A tool's message with an optional picture, and the choice to go on picking or stop.</summary>
public sealed class MessageDialog : Window
{
    private MessageDialog(string message, string title, UIElement? legend)
    {
        DialogHelpers.ConfigureDialogWindow(this, title, 460);
        StackPanel panel = new() { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        if (legend != null)
            panel.Children.Add(legend);
        panel.Children.Add(DialogHelpers.CreateDialogButtons(this, "Continue", null));
        Content = panel;
    }

    /// <summary>True when the user goes on (Continue), false when he stops (Cancel, Esc, close).</summary>
    public static bool ShowMessage(nint owner, string message, string title, UIElement? legend)
    {
        MessageDialog dialog = new(message, title, legend);
        new WindowInteropHelper(dialog).Owner = owner;
        return dialog.ShowDialog() == true;
    }
}
