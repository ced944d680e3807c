/*
 * Builds and runs a modeless WPF form, owned by the Revit main window, that collects a window
 * opening's sizes, frame, grid rows and extras, and reports each user step to its host through
 * events. Text boxes and combo boxes feed one another through change handlers, and most changes
 * end in a redraw through BuildOnScreen. The shared _filling flag marks changes made by code, so
 * that handlers which check it skip them. BuildWindowSizes reads every control into one
 * WindowSizes object, writes any error onto the form, and returns null when the input is not
 * usable. The host opens the form with OpenWindow and then drives it with UpdateStepButtons,
 * ShowStatus and CloseWithEscape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Accounts;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Framing
{
    /// <summary>
    /// The window opening form: the rough opening, the frame, the rows of the grid, the profile and the extras. Modeless: it stays up
    /// while the host works, and asks for each step through <see cref="ActionRequested"/>.
    /// </summary>
    internal sealed partial class OpeningWindow : Window
    {
        /// <summary>
        /// What the form wants from the command: load, apply, finish, or flip the window being placed.
        /// </summary>
        public event Action<DoorAction> ActionRequested;

        /// <summary>
        /// Raised with no arguments when the lengthwise flip button is pressed; unlike the facing
        /// and hand flips, it changes no state held by the form.
        /// </summary>
        public event Action FlipLengthwiseOrdered;

        /// <summary>
        /// Set once by OpenWindow; in edit mode the first tab is hidden and the form opens on the
        /// second.
        /// </summary>
        public bool IsEditMode { get; private set; }

        /// <summary>
        /// Handed as is to the advanced grid dialog; the form itself does not read it.
        /// </summary>
        public double Tolerance;

        /// <summary>
        /// Win32 PostMessage queues a message for another window and returns at once, without
        /// waiting for it to be handled.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);
        /// <summary>
        /// Handle of the Revit window passed to OpenWindow; CloseWithEscape does nothing while it
        /// is zero.
        /// </summary>
        private nint _ownerHandle;

        private readonly ComboBox _type;
        private readonly TextBox _name;
        /// <summary>
        /// True once the user has typed a non-blank name, which stops SuggestName from overwriting
        /// it.
        /// </summary>
        private bool _nameIsSet;
        private bool _nameBeingFilled;      // set while the name is filled in here, so filling it is not taken for a person naming it
        private readonly TextBox _rw;
        private readonly TextBox _rh;
        private readonly TextBox _sill;
        private readonly TextBox _left;
        private readonly TextBox _right;
        private readonly TextBox _top;
        private readonly TextBox _bottom;
        private readonly TextBlock _openingText;
        /// <summary>
        /// Number of grid rows, clamped to 1 through 6 when read.
        /// </summary>
        private readonly TextBox _rowCount;
        /// <summary>
        /// A shared column count that, when valid, is copied into every row's own column box.
        /// </summary>
        private readonly TextBox _columns;
        private readonly StackPanel _rowPanel;
        /// <summary>
        /// These four lists run in parallel: index i in each belongs to row i, top row first, and
        /// BuildRows clears and refills them together.
        /// </summary>
        private readonly List<TextBox> _rowHeightBoxes;
        private readonly List<TextBox> _rowColumnBoxes;
        private readonly List<TextBox> _itemWidthBoxes;
        /// <summary>One arrangement box per row, holding the kind of each cell.</summary>
        private readonly List<UniformGrid> _rowArrangements;
        private readonly TextBox _depth;
        private readonly TextBox _frame;
        private readonly TextBox _mullion;
        private readonly TextBox _sash;
        private readonly TextBox _sashThickness;
        private readonly ComboBox _anchor;
        private readonly CheckBox _handle;
        private readonly CheckBox _sillOut;
        private readonly CheckBox _sillIn;
        private readonly CheckBox _hood;
        /// <summary>
        /// Each of these three arrays holds projection, thickness and extension, in that order, as
        /// BuildWindowSizes reads them.
        /// </summary>
        private readonly TextBox[] _outBoxes;
        private readonly TextBox[] _inBoxes;
        private readonly TextBox[] _hoodBoxes;
        private readonly BeamCanvas _canvas;
        private readonly BeamCanvas _viewCanvas;
        private readonly RadioButton _swing;
        private readonly RadioButton _slide;
        private readonly Button _load;
        private readonly Button _confirm;
        private readonly Button _forget;
        private readonly Button _upgrade;
        private readonly TextBlock _selected;
        private readonly TextBlock _status;
        private readonly TextBlock _openingErr;
        private readonly List<Button> _tabButtons;
        private readonly List<UIElement> _tabPanels;
        private readonly ContentControl _tabBody;
        /// <summary>
        /// True while code, not the user, is changing controls; handlers that check it do nothing,
        /// and BuildWindowSizes writes no error text while it is set.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Toggled by Flip and copied into every WindowSizes built afterwards.
        /// </summary>
        private bool _flipFacing;
        private bool _flipHand;
        /// <summary>
        /// The advanced grid text from the grid dialog; any non-empty value means the advanced grid
        /// replaces the simple rows and the kind becomes "ADV".
        /// </summary>
        private string _advanced;
        private readonly TextBlock _advancedNote;
        private readonly Button _advancedBtn;
        private readonly Button _simpleBtn;
        /// <summary>
        /// Appended to length labels such as the row height and widths.
        /// </summary>
        private readonly string _unitSuffix;

        /// <summary>
        /// Makes three text boxes showing the given lengths, used for the projection, thickness and
        /// extension of a sill or hood.
        /// </summary>
        private static TextBox[] LengthBoxes(double first, double second, double third)
        {
            return new[] { DialogHelpers.CreateTextBox(LengthUnits.FormatLength(first)), DialogHelpers.CreateTextBox(LengthUnits.FormatLength(second)), DialogHelpers.CreateTextBox(LengthUnits.FormatLength(third)) };
        }

        /// <summary>
        /// Creates and shows the form without blocking; the caller keeps the returned instance to
        /// drive it.
        /// </summary>
        public static OpeningWindow OpenWindow(nint revitHandle, bool forEdit)
        {
            var window = new OpeningWindow { _ownerHandle = revitHandle };
            window.IsEditMode = forEdit;
            if (forEdit)
            {
                window.Title = "Edit Window";
                window._tabButtons[0].Visibility = Visibility.Collapsed;
                window.ShowTab(1);
                window._upgrade.Content = "Apply";
                window._forget.Visibility = Visibility.Visible;
            }
            // Owning the form to the Revit handle keeps it above that window; this is set before
            // Show so it applies from the first display.
            new WindowInteropHelper(window).Owner = revitHandle;
            // Starting with no step disables the confirm button until the host reports an action.
            window.UpdateStepButtons(DoorAction.None);
            window.Show();
            return window;
        }

        /// <summary>
        /// Puts the chosen tab's panel in the body and colours its button as active, the rest as
        /// inactive.
        /// </summary>
        private void ShowTab(int index)
        {
            _tabBody.Content = _tabPanels[index];
            for (var i = 0; i < _tabButtons.Count; i++)
            {
                var active = i == index;
                _tabButtons[i].Background = active ? new SolidColorBrush(Color.FromRgb(30, 110, 230)) : new SolidColorBrush(Color.FromRgb(240, 242, 245));
                _tabButtons[i].Foreground = active ? Brushes.White : Brushes.Black;
            }
        }

        /// <summary>
        /// A new view mode resets the view before the redraw, so the previous pan or zoom does not
        /// carry over.
        /// </summary>
        private void SetView(string mode)
        {
            _viewCanvas.ViewMode = mode;
            _viewCanvas.ResetView();
            BuildOnScreen(true);
        }

        /// <summary>
        /// Reads one RowSpec per arrangement box, so the count follows the rows built, not the row
        /// count box.
        /// </summary>
        private List<RowSpec> ReadRows()
        {
            return Enumerable.Range(0, _rowArrangements.Count).Select(ReadRow).ToList();
        }

        /// <summary>
        /// Rebuilds all row editors from scratch; rows past the end of specs get a default RowSpec
        /// with one FIX cell. For example, going from 2 to 3 rows keeps the two read rows and adds
        /// one blank row.
        /// </summary>
        private void BuildRows(int count, IList<RowSpec> specs)
        {
            // The previous flag is saved and restored instead of cleared, so a caller that already
            // set _filling still has it set afterwards.
            var wasFilling = _filling;
            _filling = true;
            _rowPanel.Children.Clear();
            _rowHeightBoxes.Clear();
            _rowColumnBoxes.Clear();
            _itemWidthBoxes.Clear();
            _rowArrangements.Clear();
            for (var row = 0; row < count; row++)
            {
                var spec = row < specs.Count ? specs[row] : new RowSpec();
                var height = DialogHelpers.CreateTextBox(spec.Height);
                var columns = DialogHelpers.CreateTextBox(spec.ColumnCount.ToString());
                var widths = DialogHelpers.CreateTextBox(spec.Widths);
                var arrangement = new UniformGrid { Margin = new Thickness(0, 4, 0, 0), Rows = 1 };
                _rowHeightBoxes.Add(height);
                _rowColumnBoxes.Add(columns);
                _itemWidthBoxes.Add(widths);
                _rowArrangements.Add(arrangement);

                var fields = new Grid();
                // Star widths give the height, columns and widths fields about 1 : 0.7 : 1.6 of
                // the row's width.
                foreach (var star in new[] { 1d, 0.7, 1.6 })
                    fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(star, GridUnitType.Star) });
                var labelled = new FrameworkElement[]
                {
                    DialogHelpers.CreateLabeledRow("Height" + _unitSuffix, height),
                    DialogHelpers.CreateLabeledRow("Columns", columns),
                    DialogHelpers.CreateLabeledRow("Widths" + _unitSuffix, widths)
                };
                for (var i = 0; i < 3; i++)
                {
                    labelled[i].Margin = new Thickness(0, 0, i < 2 ? 8 : 0, 0);
                    Grid.SetColumn(labelled[i], i);
                    fields.Children.Add(labelled[i]);
                }

                var rowStack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                rowStack.Children.Add(new TextBlock { Text = "Row " + (row + 1).ToString() + (row == 0 ? " (top)" : ""), FontWeight = FontWeights.SemiBold });
                rowStack.Children.Add(fields);
                rowStack.Children.Add(arrangement);
                _rowPanel.Children.Add(new Border
                {
                    Child = rowStack,
                    BorderBrush = Brushes.Gainsboro,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 0, 0, 6)
                });
                // Cells are filled before the text handlers are attached, and under _filling, so
                // building a row does not mark the type as custom.
                FillArrangement(arrangement, spec.ColumnCount, spec.Cells);

                // A per-row copy of the loop variable, so each closure keeps its own row index.
                var rowIndex = row;
                columns.TextChanged += (_, _) => OnRowColumnsChanged(rowIndex);
                height.TextChanged += OnRowHeightChanged;
                widths.TextChanged += OnRowWidthsChanged;
            }
            _filling = wasFilling;
            BuildOnScreen(false);
        }

        /// <summary>
        /// Rebuilds one row's cells for its new column count, keeping the kinds of the cells that
        /// still fit. For example, going from 3 to 2 columns keeps the first two kinds; going from
        /// 2 to 4 adds two FIX cells.
        /// </summary>
        private void OnRowColumnsChanged(int row)
        {
            if (_filling) return;
            var kinds = _rowArrangements[row].Children.OfType<ComboBox>().Select(KindAt).ToArray();
            FillArrangement(_rowArrangements[row], ClampInt(_rowColumnBoxes[row], 1, 8), kinds);
            MarkCustom();
        }

        /// <summary>
        /// Makes one kind combo box per column; a kind missing from kinds defaults to FIX, and a
        /// code not found in TypeCodes falls back to the first entry.
        /// </summary>
        private void FillArrangement(UniformGrid arrangement, int columns, string[] kinds)
        {
            arrangement.Children.Clear();
            arrangement.Columns = columns;
            for (var i = 0; i < columns; i++)
            {
                var box = new ComboBox { ItemsSource = WindowLayout2.GridDesignLabels, Margin = new Thickness(2), FontSize = 12 };
                box.SelectedIndex = Math.Max(0, Array.IndexOf(WindowLayout2.TypeCodes, i < kinds.Length ? kinds[i] : "FIX"));
                // The handler is attached after the selection is set, so the initial selection
                // does not count as a change by hand.
                box.SelectionChanged += OnCellKindChanged;
                arrangement.Children.Add(box);
            }
        }

        /// <summary>
        /// A cell was changed by hand, so the type list goes to its last entry.
        /// </summary>
        private void MarkCustom()
        {
            if (_filling) return;
            _filling = true;
            // The selection is changed under _filling, so KindPicked only redraws and does not
            // rebuild the rows from the catalog.
            _type.SelectedIndex = WindowLayout2.TypeCatalog.Length - 1;
            _filling = false;
            BuildOnScreen(false);
        }

        /// <summary>
        /// Handles a new type choice. A choice by the user drops any advanced grid, then rebuilds
        /// the rows from the catalog entry, where entry[1] lists the column count of each row and
        /// entry[2] lists the cell kinds in order.
        /// </summary>
        private void KindPicked()
        {
            if (!_filling && _advanced.Length > 0)
            {
                _advanced = "";
                UpdateAdvanced();
            }
            var entry = WindowLayout2.TypeCatalog[Math.Max(0, _type.SelectedIndex)];
            // A change made by code, or an entry with no row list such as the custom one, only
            // redraws and leaves the rows as they are.
            if (_filling || string.IsNullOrEmpty(entry[1]))
            {
                BuildOnScreen(false);
                return;
            }
            // Kinds are handed out row by row from one queue; once it runs out, cells get FIX. For
            // example, row text "1,2" with kinds "FIX" gives one FIX cell, then two FIX cells.
            var pending = new Queue<string>(entry[2].Split(','));
            var specs = entry[1].Split(',')
                .Select(text => int.Parse(text, CultureInfo.InvariantCulture))
                .Select(count => new RowSpec
                {
                    ColumnCount = count,
                    Cells = Enumerable.Range(0, count).Select(_ => pending.Count > 0 ? pending.Dequeue() : "FIX").ToArray()
                })
                .ToList();
            _filling = true;
            // Setting the row count fires OnRowCountChanged, which rebuilds from the old rows; the
            // BuildRows call below then replaces them with the catalog layout.
            _rowCount.Text = specs.Count.ToString();
            _filling = false;
            BuildRows(specs.Count, specs);
        }

        /// <summary>
        /// Opens the grid dialog only when the current sizes are valid; a cancelled dialog (null
        /// result) changes nothing.
        /// </summary>
        private void OpenAdvanced()
        {
            var sizes = BuildWindowSizes;
            if (sizes == null) return;
            var result = WindowGridDialog.ShowGridDialog(this, sizes, Tolerance);
            if (result == null) return;
            _advanced = result.Advanced ?? "";
            Log.Info("Fast Window: advanced grid " + _advanced + ", frame L " + result.FrameLeft.ToString() + " R " + result.FrameRight.ToString() + " T " + result.FrameTop.ToString() + " B " + result.FrameBottom.ToString());
            // Frame boxes are written under _filling so that handlers which check it skip these
            // writes; one redraw follows at the end.
            _filling = true;
            _left.Text = LengthUnits.FormatLength(result.FrameLeft);
            _right.Text = LengthUnits.FormatLength(result.FrameRight);
            _top.Text = LengthUnits.FormatLength(result.FrameTop);
            _bottom.Text = LengthUnits.FormatLength(result.FrameBottom);
            _filling = false;
            UpdateAdvanced();
            BuildOnScreen(false);
        }

        /// <summary>
        /// The simple rows are only dimmed, not disabled, while the advanced grid is in use.
        /// </summary>
        private void UpdateAdvanced()
        {
            var used = _advanced.Length > 0;
            _simpleBtn.Visibility = used ? Visibility.Visible : Visibility.Collapsed;
            _advancedBtn.Content = used ? "Edit the advanced grid… (Beta)" : "Advanced grid… (Beta)";
            _advancedNote.Text = used ? "The advanced grid is used: the rows above are not. Choosing a kind in 2. Window, or 'Back to the simple grid', goes back to them." : "";
            _rowPanel.Opacity = used ? 0.45 : 1d;
        }

        /// <summary>
        /// Text that is not a whole number gives min; other values are pinned to the range. For
        /// example, "12" with 1 to 8 gives 8.
        /// </summary>
        private static int ClampInt(TextBox box, int min, int max)
        {
            if (!int.TryParse(box.Text, out var value)) return min;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Blank text gives ""; otherwise each comma-separated part is normalised. For example,
        /// "500, x" gives "500,*".
        /// </summary>
        private static string FormatDecimals(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            return string.Join(",", text.Split(',').Select(FormatOptionalDecimal));
        }

        private static string FormatLengths(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            return string.Join(", ", text.Split(',').Select(FormatLengthOrStar));
        }

        /// <summary>
        /// A part that is not a length above zero becomes "*"; otherwise the parsed value is
        /// written with at most one decimal and invariant culture, so a parsed 850 gives "850".
        /// </summary>
        private static string FormatOptionalDecimal(string text)
        {
            if (!LengthUnits.TryParseLength(text.Trim(), out var value) || !(value > 0d)) return "*";
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a plain invariant number, not a length with units, and writes it back as a
        /// formatted length; anything else becomes "*".
        /// </summary>
        private static string FormatLengthOrStar(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return "*";
            return LengthUnits.FormatLength(value);
        }

        /// <summary>
        /// An empty selection (index -1) is read as the first type code.
        /// </summary>
        private static string KindAt(ComboBox box)
        {
            return WindowLayout2.TypeCodes[Math.Max(0, box.SelectedIndex)];
        }

        /// <summary>
        /// The load button is highlighted only while loading; confirm is enabled for every action
        /// except None.
        /// </summary>
        public void UpdateStepButtons(DoorAction action)
        {
            var loading = action == DoorAction.Load;
            _load.Background = loading ? new SolidColorBrush(Color.FromRgb(30, 110, 230)) : new SolidColorBrush(Color.FromRgb(240, 242, 245));
            _load.Foreground = loading ? Brushes.White : Brushes.Black;
            _confirm.IsEnabled = action != DoorAction.None;
        }

        /// <summary>
        /// A null text clears the status; ok set to false shows the text in red.
        /// </summary>
        public void ShowStatus(string text, bool ok = true)
        {
            _status.Text = text ?? "";
            _status.Foreground = ok ? Brushes.Black : Brushes.Firebrick;
        }

        /// <summary>
        /// NaN shows as "-"; otherwise metres are written as whole millimetres. For example, 0.95
        /// gives 950.
        /// </summary>
        private static string FormatMetresOrDash(double metres)
        {
            if (!double.IsNaN(metres)) return LengthUnits.FormatMillimetres(metres * 1000d, "0");
            return "-";
        }

        /// <summary>
        /// The sizes as set here, or none with the reason written onto the form.
        /// </summary>
        public WindowSizes BuildWindowSizes
        {
            // Reading this property is not free of side effects: it clears or sets the error line
            // and rewrites the glass opening text.
            get
            {
                if (!LengthUnits.TryParseLength(_rw.Text, out var roughWidth) || roughWidth <= 0d || !LengthUnits.TryParseLength(_rh.Text, out var roughHeight) || roughHeight <= 0d)
                    return Fail("The rough opening's width and height must be lengths above zero, in " + LengthUnits.UnitDescription() + ".");
                var frame = new double[4];
                var sides = new[] { _left, _right, _top, _bottom };
                for (var i = 0; i < 4; i++)
                {
                    if (!LengthUnits.TryParseLength(sides[i].Text, out frame[i]) || frame[i] < 0d)
                        return Fail("The frame's sides must be lengths of zero or more.");
                }
                // The glass opening is the rough size less both frame sides. For example, 1200
                // wide with 60 left and 60 right leaves 1080.
                var glassWidth = roughWidth - frame[0] - frame[1];
                var glassHeight = roughHeight - frame[2] - frame[3];
                if (glassWidth < 100d || glassHeight < 100d)
                    return Fail("The frame leaves less than 100 mm of glass opening.");
                if (!LengthUnits.TryParseLength(_sill.Text, out var sill))
                    return Fail("The sill must be a length, in " + LengthUnits.UnitDescription() + ".");
                // An empty or bad frame offset counts as zero rather than failing.
                if (!LengthUnits.TryParseLength(_frame.Text, out var offset))
                    offset = 0d;
                if (!_filling) _openingErr.Text = "";
                _openingText.Text = "Glass opening: " + LengthUnits.FormatMillimetres(glassWidth, "0") + " x " + LengthUnits.FormatMillimetres(glassHeight, "0");

                var rows = ReadRows();
                var entry = WindowLayout2.TypeCatalog[Math.Max(0, _type.SelectedIndex)];
                // The kind is the text inside the label's last parentheses, so "Name (K)" gives
                // "K". A label without "(" yields the whole label with any trailing ")" removed.
                var kind = entry[0].Substring(entry[0].LastIndexOf('(') + 1).TrimEnd(')');
                return new WindowSizes
                {
                    Width = glassWidth,
                    Height = glassHeight,
                    RoughWidth = roughWidth,
                    RoughHeight = roughHeight,
                    FrameLeft = frame[0],
                    FrameRight = frame[1],
                    FrameTop = frame[2],
                    FrameBottom = frame[3],
                    Sill = sill,
                    Kind = _advanced.Length > 0 ? "ADV" : kind,
                    Advanced = _advanced,
                    Rows = rows.Count,
                    RowColumns = string.Join(",", rows.Select(r => r.ColumnCount)),
                    RowHeights = rows.All(r => string.IsNullOrWhiteSpace(r.Height)) ? "" : string.Join(",", rows.Select(r => FormatDecimals(r.Height) != "" ? FormatDecimals(r.Height) : "*")),
                    ColumnWidths = rows.All(r => string.IsNullOrWhiteSpace(r.Widths)) ? "" : string.Join("|", rows.Select(r => FormatDecimals(r.Widths))),
                    Cells = string.Join(",", rows.SelectMany(r => r.Cells)),
                    FrameDepth = PositiveOr(_depth, 80d),
                    FrameAlign = _anchor.SelectedIndex == 0 ? "Front" : _anchor.SelectedIndex == 2 ? "Back" : "Center",
                    FrameOffset = offset,
                    MullionWidth = PositiveOr(_mullion, 60d),
                    SashWidth = PositiveOr(_sash, 55d),
                    SashThickness = PositiveOr(_sashThickness, 55d),
                    Handle = _handle.IsChecked == true,
                    SillOut = _sillOut.IsChecked == true,
                    SillOutProjection = PositiveOr(_outBoxes[0], 50d),
                    SillOutThickness = PositiveOr(_outBoxes[1], 30d),
                    SillOutExtension = PositiveOr(_outBoxes[2], 30d),
                    SillIn = _sillIn.IsChecked == true,
                    SillInProjection = PositiveOr(_inBoxes[0], 30d),
                    SillInThickness = PositiveOr(_inBoxes[1], 25d),
                    SillInExtension = PositiveOr(_inBoxes[2], 20d),
                    Hood = _hood.IsChecked == true,
                    HoodProjection = PositiveOr(_hoodBoxes[0], 80d),
                    HoodThickness = PositiveOr(_hoodBoxes[1], 40d),
                    HoodExtension = PositiveOr(_hoodBoxes[2], 50d),
                    FlipFacing = _flipFacing,
                    FlipHand = _flipHand,
                    Name = (_name.Text ?? "").Trim()
                };
            }
        }

        /// <summary>
        /// Shows the message unless code is filling the form, and returns null so callers can
        /// return it directly as the getter's result.
        /// </summary>
        private WindowSizes Fail(string message)
        {
            if (!_filling) _openingErr.Text = message;
            return null;
        }

        /// <summary>
        /// Blank, bad, zero or negative text gives the fallback. For example, "0" in the frame
        /// depth box is read as 80.
        /// </summary>
        private static double PositiveOr(TextBox box, double fallback)
        {
            if (!LengthUnits.TryParseLength(box.Text, out var value) || !(value > 0d)) return fallback;
            return value;
        }

        /// <summary>
        /// Fills the name only while the user has not set one; _filling keeps a failed build from
        /// writing an error, and _nameBeingFilled keeps this write from counting as the user naming
        /// it.
        /// </summary>
        private void SuggestName()
        {
            if (_nameIsSet) return;
            _filling = true;
            var sizes = BuildWindowSizes;
            _filling = false;
            if (sizes == null) return;
            _nameBeingFilled = true;
            _name.Text = string.Format("Window {0} {1}x{2}", sizes.Kind, LengthUnits.FormatLength(sizes.RoughWidth), LengthUnits.FormatLength(sizes.RoughHeight));
            _nameBeingFilled = false;
        }

        /// <summary>
        /// Posts Escape to the Revit window, to cancel what it is doing there.
        /// </summary>
        public void CloseWithEscape()
        {
            // Both key-down and key-up are posted, so the target sees a complete Escape press; the
            // calls are queued and do not wait.
            if (_ownerHandle == IntPtr.Zero) return;
            const int WmKeydown = 0x0100;
            const int WmKeyup = 0x0101;
            const int VkEscape = 0x1B;
            PostMessage(_ownerHandle, WmKeydown, VkEscape, IntPtr.Zero);
            PostMessage(_ownerHandle, WmKeyup, VkEscape, IntPtr.Zero);
        }

        private static StackPanel CreateSection()
        {
            return new StackPanel { Margin = new Thickness(8, 10, 8, 8) };
        }

        private static Border Framed(FrameworkElement content)
        {
            return new Border
            {
                BorderBrush = Brushes.Gainsboro,
                BorderThickness = new Thickness(1),
                Child = content,
                Margin = new Thickness(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Works only on a panel's direct children. A TextBox is also a Control, so it gets both
        /// the tinted background and the bold font.
        /// </summary>
        private static FrameworkElement Emphasize(FrameworkElement element)
        {
            if (element is Panel panel)
            {
                foreach (UIElement child in panel.Children)
                {
                    if (child is TextBlock text) text.FontWeight = FontWeights.SemiBold;
                    if (child is TextBox box) box.Background = new SolidColorBrush(Color.FromRgb(232, 241, 253));
                    if (child is Control control) control.FontWeight = FontWeights.SemiBold;
                }
            }
            return element;
        }

        /// <summary>
        /// The content fills the first column and the button sits in an auto-sized second column.
        /// </summary>
        private static Grid WithButton(FrameworkElement content, Button button)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(content);
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
            return grid;
        }

        /// <summary>
        /// Two equal columns with a fixed 10-unit gap between them.
        /// </summary>
        private static Grid SideBySide(FrameworkElement left, FrameworkElement right)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 2);
            grid.Children.Add(left);
            grid.Children.Add(right);
            return grid;
        }

        private void SelectType(string name)
        {
            _type.SelectedItem = name;
        }

        private void OnAdvancedClick(object sender, RoutedEventArgs e)
        {
            OpenAdvanced();
        }

        private void OnSimpleClick(object sender, RoutedEventArgs e)
        {
            _advanced = "";
            UpdateAdvanced();
            BuildOnScreen(false);
        }

        private void OnLoadClick(object sender, RoutedEventArgs e)
        {
            ActionRequested?.Invoke(DoorAction.Load);
        }

        private void OnFlipLengthwiseClick(object sender, RoutedEventArgs e)
        {
            FlipLengthwiseOrdered?.Invoke();
        }

        private void OnFinishClick(object sender, RoutedEventArgs e)
        {
            ActionRequested?.Invoke(DoorAction.Finish);
        }

        /// <summary>
        /// Reading BuildWindowSizes checks the input; if it fails, the reason is already on the
        /// form and nothing is sent to the host.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            if (BuildWindowSizes != null) ActionRequested?.Invoke(DoorAction.Apply);
        }

        private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            KindPicked();
        }

        private void OnPlanClick(object sender, RoutedEventArgs e)
        {
            SetView("Plan");
        }

        private void OnVerticalClick(object sender, RoutedEventArgs e)
        {
            SetView("Vertical");
        }

        /// <summary>
        /// Clearing the flag lets SuggestName overwrite whatever name is in the box.
        /// </summary>
        private void OnNameResetClick(object sender, RoutedEventArgs e)
        {
            _nameIsSet = false;
            SuggestName();
        }

        private void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // Only edits by the user count; clearing the box to blank lets names be suggested
            // again.
            if (!_nameBeingFilled) _nameIsSet = !string.IsNullOrWhiteSpace(_name.Text);
        }

        private void OnSameFrameClick(object sender, RoutedEventArgs e)
        {
            // Copies the left side to the other three; each write raises its box's own change
            // event.
            _right.Text = _top.Text = _bottom.Text = _left.Text;
        }

        private void OnRowCountChanged(object sender, TextChangedEventArgs e)
        {
            // Not guarded by _filling: code that sets the row count also rebuilds the rows,
            // keeping the current rows' values up to the new count of 1 to 6.
            BuildRows(ClampInt(_rowCount, 1, 6), ReadRows());
        }

        private void OnColumnsChanged(object sender, TextChangedEventArgs e)
        {
            // Only a valid 1 to 8 is copied; each row box then raises its handler, which refits
            // the row and marks the type as custom.
            if (_filling || !int.TryParse(_columns.Text, out var columns) || columns < 1 || columns > 8) return;
            foreach (var box in _rowColumnBoxes) box.Text = columns.ToString();
        }

        private void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            BuildOnScreen(false);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BuildOnScreen(false);
        }

        private void OnOptionClick(object sender, RoutedEventArgs e)
        {
            BuildOnScreen(false);
        }

        private void OnModeClick(object sender, RoutedEventArgs e)
        {
            BuildOnScreen(false);
        }

        /// <summary>
        /// Toggles one of the two flip states, redraws, and tells the host which flip was made.
        /// </summary>
        private void Flip(bool facing)
        {
            if (facing) _flipFacing = !_flipFacing;
            else _flipHand = !_flipHand;
            BuildOnScreen(false);
            ActionRequested?.Invoke(facing ? DoorAction.FlipFacing : DoorAction.FlipHand);
        }

        private RowSpec ReadRow(int row)
        {
            var spec = new RowSpec();
            spec.Height = _rowHeightBoxes[row].Text;
            spec.Widths = _itemWidthBoxes[row].Text;
            // The column count is read clamped, so cells and count can differ until the row's
            // handler refits its cells.
            spec.ColumnCount = ClampInt(_rowColumnBoxes[row], 1, 8);
            spec.Cells = _rowArrangements[row].Children.OfType<ComboBox>().Select(KindAt).ToArray();
            return spec;
        }

        private void OnRowHeightChanged(object sender, TextChangedEventArgs e)
        {
            BuildOnScreen(false);
        }

        private void OnRowWidthsChanged(object sender, TextChangedEventArgs e)
        {
            BuildOnScreen(false);
        }

        private void OnCellKindChanged(object sender, SelectionChangedEventArgs e)
        {
            MarkCustom();
        }

        /// <summary>
        /// Text fields are kept as typed, not parsed, so they can be written back into the boxes
        /// when rows are rebuilt. A new RowSpec gives one column and no cells, which
        /// FillArrangement shows as one FIX cell.
        /// </summary>
        private sealed class RowSpec
        {
            public string Height = "";
            public string Widths = "";
            public int ColumnCount = 1;
            public string[] Cells = new string[0];
        }
    }
}
