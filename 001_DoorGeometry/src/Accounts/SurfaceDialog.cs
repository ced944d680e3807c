/*
 * A modal dialog that records one of three choices when a button is clicked and then closes.
 * EscGuard keeps the time the dialog opened and swallows an Esc pressed within the grace period.
 * RecordOpenTime must run before OnEscKeyDown. Until then openedAt holds its default, the elapsed
 * time is huge, and no Esc is swallowed.
 */
using System.Windows;
using System.Windows.Input;
using TormeTia.Revit.Views;
using WindowGeometry;

namespace Accounts;

// A modal surface dialog that ignores an Esc pressed within 800 ms of opening, so the
// keystroke that opened it doesn't close it again.
public sealed class SurfaceDialog : Window
{
    private const double EscGraceMilliseconds = 800;

    public SurfaceDialogChoice Choice { get; private set; }

    private void Choose(SurfaceDialogChoice choice)
    {
        Choice = choice;
        // Setting DialogResult on a modal WPF window closes it, and ShowDialog returns true.
        DialogResult = true;
    }


    /// <summary>
    /// Gray, wrapping note text placed `top` units below the element above it.
    /// </summary>
    private static global::System.Windows.Controls.TextBlock CreateNote(string text, double top)
    {
        return new global::System.Windows.Controls.TextBlock
        {
            Text = text,
            TextWrapping = global::System.Windows.TextWrapping.Wrap,
            Foreground = global::System.Windows.Media.Brushes.DimGray,
            Margin = new global::System.Windows.Thickness(0.0, top, 0.0, 0.0)
        };
    }

    private void OnFirstChoiceClick(object sender, RoutedEventArgs e)
    {
        Choose(SurfaceDialogChoice.A);
    }

    private void OnSecondChoiceClick(object sender, RoutedEventArgs e)
    {
        Choose(SurfaceDialogChoice.a);
    }

    private void OnThirdChoiceClick(object sender, RoutedEventArgs e)
    {
        Choose(SurfaceDialogChoice.B);
    }

    private sealed class EscGuard
    {
        public DateTime openedAt;

        internal void RecordOpenTime(object sender, RoutedEventArgs e)
        {
            openedAt = DateTime.Now;
        }

        internal void OnEscKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Example: an Esc pressed 500 ms after opening is swallowed and logged, while one
                // pressed at 900 ms passes through.
                if ((DateTime.Now - openedAt).TotalMilliseconds < EscGraceMilliseconds)
                {
                    // Marking the key as handled keeps later handlers from acting on it.
                    e.Handled = true;
                    Log.Info("Edit Surface: an Esc right after the dialog opened was ignored");
                }
            }
        }
    }
}
