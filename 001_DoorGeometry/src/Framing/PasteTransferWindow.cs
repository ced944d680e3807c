/*
 * Builds a small guidance window for pasting into a family and places it near the top-right corner
 * of the work area. It shows numbered steps and Done and Cancel buttons, and each button only
 * invokes the callback it was given. The window closes only after ConfirmClose has been called.
 * Any other close attempt is refused, and the cancel callback is queued instead, so the caller
 * decides when the window really goes away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Framing;

/// <summary>Top-right guidance window for the "transfer by paste" flow.</summary>
/// <seealso cref="T:System.Windows.Window" />
public sealed class PasteTransferWindow : Window
{
    /// <summary>
    /// Kept as a field because the Closing handler runs this callback long after the constructor
    /// has returned.
    /// </summary>
    private readonly Action cancelAction;

    /// <summary>
    /// Stays false until ConfirmClose is called; while it is false, the Closing handler cancels
    /// every close attempt.
    /// </summary>
    private bool closeAllowed;

    /// <summary>Initializes a new instance of the <see cref="T:Framing.PasteTransferWindow" /> class.</summary>
    /// <param name="familyName">Name of the family.</param>
    /// <param name="onDone">On done.</param>
    /// <param name="onCancel">On cancel.</param>
    public PasteTransferWindow(string familyName, Action onDone, Action onCancel)
    {
        cancelAction = onCancel;
        DialogHelpers.ConfigureDialogWindow(this, "Transfer by Paste", 340);
        base.WindowStartupLocation = WindowStartupLocation.Manual;
        // Sets the left edge 340 units plus a 24-unit gap in from the right of the work area; with
        // a right edge at 1920, Left becomes 1556.
        base.Left = SystemParameters.WorkArea.Right - 340 - 24.0;
        base.Top = SystemParameters.WorkArea.Top + 130.0;
        base.Background = Brushes.White;
        base.FontFamily = new FontFamily("Segoe UI");
        base.FontSize = 13.0;
        StackPanel panel = new StackPanel();
        panel.Margin = new Thickness(20.0, 16.0, 20.0, 16.0);
        panel.Children.Add(new TextBlock
        {
            Text = "Paste into '" + familyName + "'",
            FontSize = 15.0,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
        });
        panel.Children.Add(Step("1", "Modify  ›  Paste ▾  ›  Aligned to Current View"));
        panel.Children.Add(Step("2", "Done"));
        panel.Children.Add(new TextBlock
        {
            Text = "Cancel closes this family without saving.",
            Foreground = Brushes.Gray,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
        });
        Button doneButton = ButtonStyles.CreateDefaultButton("Done");
        doneButton.Click += delegate
        {
            // Only notifies the caller, and the window stays open; the caller closes it through
            // ConfirmClose.
            onDone();
        };
        Button cancelButton = ButtonStyles.CreateCancelButton("Cancel");
        cancelButton.Click += delegate
        {
            onCancel();
        };
        StackPanel buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
        };
        buttonRow.Children.Add(doneButton);
        buttonRow.Children.Add(cancelButton);
        panel.Children.Add(buttonRow);
        base.Content = panel;
        // Catches closes from the title bar or Alt+F4 that did not come through ConfirmClose.
        base.Closing += delegate(object? _, System.ComponentModel.CancelEventArgs e)
        {
            if (!closeAllowed)
            {
                e.Cancel = true;
                // The cancel callback is queued on the dispatcher rather than called here, so it
                // runs after this Closing event has finished.
                base.Dispatcher.BeginInvoke(cancelAction);
            }
        };
    }

    /// <summary>Closes this instance.</summary>
    public void ConfirmClose()
    {
        // Must be set before Close, otherwise the Closing handler would cancel this close as well.
        closeAllowed = true;
        base.Close();
    }

    /// <summary>Builds one numbered step row.</summary>
    /// <param name="step">The step number.</param>
    /// <param name="text">The text.</param>
    /// <returns>A value of type <see cref="T:System.Windows.FrameworkElement" />.</returns>
    private static FrameworkElement Step(string step, string text)
    {
        Grid grid = new Grid();
        grid.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
        // A fixed 30-unit column holds the 22-unit step badge, and the second column takes the
        // remaining width for the wrapping text.
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(30.0)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Border border = new Border
        {
            Width = 22.0,
            Height = 22.0,
            CornerRadius = new CornerRadius(11.0),
            Background = ButtonStyles.AccentBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = step,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        TextBlock element = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Only the text needs a column set, because the badge stays in the default column 0.
        Grid.SetColumn(element, 1);
        grid.Children.Add(border);
        grid.Children.Add(element);
        return grid;
    }

}
