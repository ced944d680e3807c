using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Framing;
using TormeTia.Revit.Services;

namespace Accounts;

/// <summary>Filter Point's choice: what to do with the dragged region.</summary>
internal sealed class PointFilterWindow : Window
{
    /// <summary>
    /// Stays null unless a choice button sets it, so Cancel, Esc or closing the window all make
    /// Show return null.
    /// </summary>
    private PointFilterMode? chosen;

    private PointFilterWindow()
    {
        DialogHelpers.ConfigureDialogWindow(this, "Filter Point", 340);
        StackPanel root = new() { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock { Text = "The region you dragged:", Foreground = ButtonStyles.TextBrush, Margin = new Thickness(0, 0, 0, 8) });
        root.Children.Add(Choice("Show only the region", PointFilterMode.Isolate));
        root.Children.Add(Choice("Hide the region", PointFilterMode.Hide));
        root.Children.Add(Choice("Highlight the region", PointFilterMode.Highlight));
        Button cancel = ButtonStyles.CreateCancelButton("Cancel");
        // IsCancel lets Esc close the dialog as well, with DialogResult left unset, so ShowDialog
        // does not return true.
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Right;
        root.Children.Add(cancel);
        Content = root;
    }

    /// <summary>The chosen mode, or null when the user cancels.</summary>
    public static PointFilterMode? Show(nint owner)
    {
        PointFilterWindow window = new();
        // The owner is a native window handle, so it is set through the interop helper rather than
        // the Owner property.
        new WindowInteropHelper(window).Owner = owner;
        return window.ShowDialog() == true ? window.chosen : null;
    }

    private Button Choice(string text, PointFilterMode mode)
    {
        Button button = ButtonStyles.CreateDefaultButton(text);
        button.Margin = new Thickness(0, 0, 0, 8);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Click += (sender, e) =>
        {
            chosen = mode;
            // chosen is set before DialogResult, because setting DialogResult closes the dialog
            // and Show reads chosen afterwards.
            DialogResult = true;
        };
        return button;
    }
}
