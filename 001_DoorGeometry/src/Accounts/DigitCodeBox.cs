/*
 * Turns six bordered cells into a single code entry: a transparent TextBox sits over the row of
 * cells, takes all typing, and the cells are redrawn from its text. Every text change runs
 * Refresh. Refresh strips anything that is not a digit and cuts the text to six characters,
 * writing the result back, which raises TextChanged again. Once the text is already clean, Refresh
 * moves the caret to the end, clears the error mark, redraws, and fires the completed handlers
 * when all six digits are present. AppearCells paints each cell from the text, the focus state and
 * the error flag. Selection is pinned to the end, so digits are only ever added or removed at the
 * tail.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Framing;

namespace Accounts
{
    internal sealed class DigitCodeBox : Grid
    {
        /// <summary>
        /// Cell count; it is also the TextBox MaxLength and the limit that Refresh enforces.
        /// </summary>
        private const int Cells = 6;

        /// <summary>
        /// Border for a filled cell that is not the focused one; a frozen brush cannot be changed,
        /// so one static instance can serve every box.
        /// </summary>
        private static readonly Brush Slot = Frozen(Color.FromRgb(0x5B, 0x67, 0x78));

        public readonly TextBox CodeInput;

        private readonly Border[] slot = new Border[Cells];

        private readonly TextBlock[] digit = new TextBlock[Cells];

        private readonly Rectangle[] caret = new Rectangle[Cells];

        /// <summary>
        /// Error flag; while set, every cell gets the warning border, until the next accepted text
        /// change in Refresh clears it.
        /// </summary>
        private bool mark;

        /// <summary>
        /// Re-entry guard, because the Select call inside CaretToEnd raises SelectionChanged again.
        /// </summary>
        private bool setting;

        /// <summary>
        /// Multicast delegate combined by the Add and Remove methods and invoked by Refresh.
        /// </summary>
        private Action completed;

        public void AddCompletedHandler(Action handler)
        {
            completed += handler;
        }

        public void RemoveCompletedHandler(Action handler)
        {
            completed -= handler;
        }

        public DigitCodeBox()
        {
            Height = 52;
            Margin = new Thickness(0, 0, 0, 12);
            UniformGrid row = new UniformGrid {Rows = 1, Columns = Cells};
            for (int i = 0; i < Cells; i++)
            {
                digit[i] = new TextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 24,
                    Foreground = ButtonStyles.TextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                caret[i] = new Rectangle
                {
                    Width = 2,
                    Height = 24,
                    Fill = ButtonStyles.TextBrush,
                    Visibility = Visibility.Collapsed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Each caret gets its own endless blink; it only shows while AppearCells makes
                // that caret visible.
                caret[i].BeginAnimation(UIElement.OpacityProperty, Blink());
                Grid cell = new Grid();
                cell.Children.Add(digit[i]);
                cell.Children.Add(caret[i]);
                slot[i] = new Border
                {
                    Child = cell,
                    Background = Brushes.White,
                    BorderBrush = ButtonStyles.OutlineBrush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(i == 0 ? 0 : 4, 0, i == Cells - 1 ? 0 : 4, 0)
                };
                row.Children.Add(slot[i]);
            }

            // Text, caret and selection are all transparent, so only the cells show; the box is
            // added after the row, so it lies on top and catches clicks and typing.
            CodeInput = new TextBox
            {
                Tag = this,
                MaxLength = Cells,
                Background = Brushes.Transparent,
                Foreground = Brushes.Transparent,
                CaretBrush = Brushes.Transparent,
                SelectionBrush = Brushes.Transparent,
                SelectionOpacity = 0,
                BorderThickness = new Thickness(0),
                FontSize = 20,
                Cursor = Cursors.IBeam
            };

            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(CodeInput, false);
            CodeInput.PreviewTextInput += delegate (object _, TextCompositionEventArgs e)
            {
                // Blocks any typed text whose first character is not a digit; pasted text does not
                // pass through PreviewTextInput, which is why Refresh filters again.
                e.Handled = e.Text.Length == 0 || !char.IsDigit(e.Text, 0);
            };

            CodeInput.TextChanged += (sender, e) => Refresh();
            // Any click or arrow key that moves the caret or selects text is pushed back to the
            // end.
            CodeInput.SelectionChanged += CaretToEnd;
            CodeInput.GotKeyboardFocus += (sender, e) => AppearCells();
            CodeInput.LostKeyboardFocus += (sender, e) => AppearCells();
            Children.Add(row);
            Children.Add(CodeInput);
            AppearCells();
        }

        public string Code()
        {
            return CodeInput.Text;
        }

        public bool HasError()
        {
            return mark;
        }

        public void SetError(bool value)
        {
            mark = value;
            AppearCells();
        }

        public void Clear()
        {
            // Setting the text raises TextChanged, so Refresh redraws; with no digits, completed
            // is not fired.
            CodeInput.Text = "";
        }

        private void Refresh()
        {
            StringBuilder only = new StringBuilder(Cells);
            string text = CodeInput.Text;
            for (int i = 0; i < text.Length; i++)
            {
                char read = text[i];
                if (char.IsDigit(read) && only.Length < Cells)
                {
                    only.Append(read);
                }
            }

            // Example: "12a34" becomes "1234"; writing it back re-enters Refresh through
            // TextChanged, and the return skips the rest because that nested call has already done
            // it.
            if (only.ToString() != CodeInput.Text)
            {
                CodeInput.Text = only.ToString();
                return;
            }

            CodeInput.Select(CodeInput.Text.Length, 0);
            mark = false;
            AppearCells();
            // Fires on every change that leaves exactly six digits, including text set from code.
            if (CodeInput.Text.Length == Cells)
            {
                completed?.Invoke();
            }
        }

        private void AppearCells()
        {
            string typed = CodeInput.Text;
            bool inFocus = CodeInput.IsKeyboardFocused;
            // Index of the next empty cell, clamped to the last cell: with 3 digits it is 3, and
            // with 6 it is 5.
            int place = Math.Min(typed.Length, Cells - 1);
            for (int i = 0; i < Cells; i++)
            {
                bool here = inFocus && i == place;
                digit[i].Text = i < typed.Length ? typed[i].ToString() : "";
                // The caret only shows in the focused cell while it is still empty; with six
                // digits, cell 5 holds a digit, so it gets the accent border but no caret.
                caret[i].Visibility = here && i >= typed.Length ? Visibility.Visible : Visibility.Collapsed;
                // Precedence: the error warning wins, then the focus accent, then Slot for a
                // filled cell, and otherwise the plain outline.
                slot[i].BorderBrush = mark ? ButtonStyles.WarningBrush : here ? ButtonStyles.AccentBrush : i < typed.Length ? Slot : ButtonStyles.OutlineBrush;
            }
        }

        private void CaretToEnd(object sender, RoutedEventArgs e)
        {
            if (setting)
            {
                return;
            }

            setting = true;
            CodeInput.Select(CodeInput.Text.Length, 0);
            setting = false;
        }

        private static DoubleAnimationUsingKeyFrames Blink()
        {
            // Opacity is 1 for the first half second and 0 for the second, repeating every second.
            DoubleAnimationUsingKeyFrames blink = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };

            blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
            return blink;
        }

        private static Brush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
