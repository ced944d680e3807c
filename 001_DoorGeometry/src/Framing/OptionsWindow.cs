/*
 * Builds and runs the options editor for one drawing run, either as a modal OK/Cancel dialog
 * (ShowModal) or as a non-modal pinned panel that stays beside Revit (ShowPanel). Both modes use
 * one private constructor that creates the controls, fills them from an options object through
 * ApplyOptions, and reads them back into a new PipeEndMove through ReadOptions. In modal mode
 * TryAccept stores that read as the accepted result. In pinned mode each control change runs
 * PushOptions, the "last drawn" combos run ReportPickedSize, and the pin toggle raises its own
 * hook; the isLoading flag keeps programmatic fills from firing these hooks. The Finish button and
 * Escape post a key press to the owner window through SendEscape so the running tool ends.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Accounts;
using WindowGeometry;
using DoorGeometry;
using Autodesk.Revit.DB;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Framing
{
    /// <summary>Options for one drawing run: family type, system, level, size (auto from
    /// scan or fixed), comments and the Revit "Mark". Shown as a modal dialog or as a
    /// pinned panel that stays open while the tool runs.</summary>
    public sealed class OptionsWindow : Window
    {
        /// <summary>One entry in the "last drawn" lists: a display string (`ToString`)
        /// plus its size value.</summary>
        public sealed class SizeChoice
        {
            /// <summary>
            /// Text the recents combos display, because ToString returns it.
            /// </summary>
            public string Label;
            /// <summary>
            /// Size reported to the picked-size hook and compared against the last drawn size to
            /// pick the preselected entry.
            /// </summary>
            public double Value;
            public override string ToString() => Label;
        }

        private readonly ComboBox typeCombo;
        private readonly ComboBox systemCombo;
        private readonly ComboBox levelCombo;
        private readonly ComboBox sizeModeCombo;
        private readonly ComboBox fixedSizeCombo;
        private readonly RadioButton autoSizeRadio;
        private readonly RadioButton fixedSizeRadio;
        private readonly TextBox widthBox;
        private readonly TextBox heightBox;
        private readonly TextBox commentsBox;
        private readonly TextBox markBox;
        /// <summary>
        /// Fallback for type, system and size mode when the options being applied leave them null;
        /// the Auto button applies it whole.
        /// </summary>
        private readonly PipeEndMove defaults;
        private readonly bool isRectangular;
        private readonly bool hasSizeGroup;
        /// <summary>
        /// Stays null until TryAccept reads valid controls.
        /// </summary>
        private PipeEndMove result;

        /// <summary>Opened in "pinned" mode: a non-modal window that stays up for the whole
        /// run, so a change applies to the next element instead of needing a fresh run.</summary>
        private readonly bool isPinnedPanel;

        /// <summary>
        /// Only ShowPanel sets this, so in modal mode it stays zero and SendEscape does nothing.
        /// </summary>
        private nint ownerHandle;

        /// <summary>Set while populating/refreshing controls, so their change events don't fire
        /// back and prompt/apply again.</summary>
        private bool isLoading;
        private TextBlock lastDrawnText;
        private TextBlock introText;
        private CheckBox pinCheckBox;
        private Button finishButton;
        private ComboBox lastWidthCombo;
        private ComboBox lastHeightCombo;
        private FrameworkElement lastDrawnPanel;
        private FrameworkElement lastHeightRow;
        private Action<PipeEndMove> optionsChanged;   // current controls -> options (the live hook)
        private Action<double[]> sizePicked;   // picked recent size -> the running tool
        private Action<bool> pinChanged; // pin toggled

        /// <summary>The options accepted with OK (modal mode).</summary>
        public PipeEndMove CurrentOptions()
        {
            // Null when the dialog was never accepted; ShowModal returns null itself in that case
            // before calling this.
            return result;
        }

        /// <summary>Pinned mode: called whenever a control changes, with the controls as a
        /// <see cref="PipeEndMove"/>, so the next element gets the change.</summary>
        public void AddOptionsChanged(Action<PipeEndMove> handler)
        {
            optionsChanged += handler;
        }

        public void RemoveOptionsChanged(Action<PipeEndMove> handler)
        {
            optionsChanged -= handler;
        }

        /// <summary>Pinned mode: a "recent size" was picked.</summary>
        public void AddOptionsChanged(Action<double[]> handler)
        {
            sizePicked += handler;
        }

        public void RemoveOptionsChanged(Action<double[]> handler)
        {
            sizePicked -= handler;
        }

        /// <summary>Pinned mode: the "Keep the panel open" toggle was flipped.</summary>
        public void AddOptionsChanged(Action<bool> handler)
        {
            pinChanged += handler;
        }

        public void RemoveOptionsChanged(Action<bool> handler)
        {
            pinChanged -= handler;
        }

        /// <summary>Pinned mode: is the "keep the panel open" toggle checked?</summary>
        public bool IsPinned()
        {
            // Null in modal mode, because the checkbox is only created when pinned, so modal
            // windows always report false.
            return pinCheckBox != null && pinCheckBox.IsChecked == true;
        }

        /// <summary>Pinned mode: check/uncheck the "keep the panel open" toggle (no change event).</summary>
        public void SetPinned(bool pinned)
        {
            // Setting IsChecked from code does not raise Click, so OnPinClick and the pin hook are
            // not triggered here.
            if (pinCheckBox != null)
                pinCheckBox.IsChecked = pinned;
        }

        /// <summary>Pinned mode: enable/disable input while the tool is out, title explains it.</summary>
        public void ApplyRunState(bool running, string title)
        {
            // Finish stays disabled while no tool runs, which also keeps OnPreviewKeyDown from
            // sending Escape.
            if (finishButton != null) finishButton.IsEnabled = running;
            // Example: title "Duct" with running false gives "Duct - options (no tool running:
            // changes are kept for the next one)".
            Title = title + (running ? " - options" : " - options (no tool running: changes are kept for the next one)");
        }

        private OptionsWindow(
            string title,
            string itemName, System.Collections.Generic.IList<NamedTypeId> types,
            System.Collections.Generic.IList<NamedTypeId> systems,
            System.Collections.Generic.IList<NamedTypeId> levels,
            System.Collections.Generic.IList<string> sizes,
            bool rectangular, bool reserved, bool sizeGroup,
            PipeEndMove defaultOptions, PipeEndMove current, bool pinned = false)
        {
            isPinnedPanel = pinned;
            defaults = defaultOptions;
            isRectangular = rectangular;
            hasSizeGroup = sizeGroup;

            // Every title gets the " - options" suffix, which ApplyRunState later rewrites in
            // pinned mode.
            DialogHelpers.ConfigureDialogWindow(this, title + " - options", 460);
            Background = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;

            StackPanel panel = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };

            introText = new TextBlock
            {
                Text = pinned
                    ? "Stays open while you draw: a change here is used from the next " + itemName +
                      " on. Esc (or Finish) ends the tool and closes it, unless pinned. Turn this panel off in Settings > General."
                    : "Used for every " + itemName + " of this run. Turn this panel off in Settings > General.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Foreground = System.Windows.Media.Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(introText);

            // The pin checkbox exists only in pinned mode; IsPinned and SetPinned test for null
            // because of this.
            if (pinned)
            {
                pinCheckBox = new CheckBox
                {
                    Content = "\uD83D\uDCCC Pin: keep this panel open after the tool ends",
                    Margin = new Thickness(0, 0, 0, 8),
                    FontWeight = FontWeights.SemiBold
                };
                pinCheckBox.Click += OnPinClick;
                panel.Children.Add(pinCheckBox);
            }

            typeCombo = CreateTypeCombo(types);
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Type", typeCombo));

            // Passing null systems leaves systemCombo null, and ReadOptions then sets Finish to
            // null.
            if (systems != null)
            {
                systemCombo = CreateTypeCombo(systems);
                panel.Children.Add(DialogHelpers.CreateLabeledRow("System", systemCombo));
            }

            // The first level entry has a null TypeId; ReadOptions turns it back into a null
            // Reference, and a null Reference selects it again in SelectMatching.
            System.Collections.Generic.List<NamedTypeId> list = new System.Collections.Generic.List<NamedTypeId>() { new NamedTypeId("Auto (level below)", null) };
            list.AddRange(levels);
            levelCombo = CreateTypeCombo(list);
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Level", levelCombo));

            // Size.
            StackPanel sizePanel = new StackPanel();

            StackPanel top = new StackPanel { Orientation = Orientation.Horizontal };
            autoSizeRadio = new RadioButton
            {
                Content = "Auto from scan",
                GroupName = "size",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            top.Children.Add(autoSizeRadio);
            sizeModeCombo = new ComboBox { Width = 130, Height = 26 };
            // Tag holds the value compared with StartLabel, case-insensitively in ApplyOptions,
            // and Content is the text shown.
            foreach (string[] mode in new string[][] { new[] { "Rounded", "Rounded" }, new[] { "Exact", "Exact" }, new[] { "ExistingOnly", "Existing only" } })
                sizeModeCombo.Items.Add(new ComboBoxItem { Tag = mode[0], Content = mode[1] });
            top.Children.Add(sizeModeCombo);
            sizePanel.Children.Add(top);

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            fixedSizeRadio = new RadioButton
            {
                Content = "Fixed",
                GroupName = "size",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            row.Children.Add(fixedSizeRadio);
            // Rectangular items get free-typed width and height boxes; others pick a fixed size
            // from the sizes list, so exactly one of the two control sets exists.
            if (rectangular)
            {
                widthBox = new TextBox { Width = 52, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Width" };
                heightBox = new TextBox { Width = 52, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Height" };
                row.Children.Add(new TextBlock { Text = "W ", Foreground = System.Windows.Media.Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(widthBox);
                row.Children.Add(new TextBlock { Text = "  H ", Foreground = System.Windows.Media.Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(heightBox);
                row.Children.Add(new TextBlock { Text = LengthUnits.UnitSuffix(SpecTypeId.DuctSize), Foreground = System.Windows.Media.Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center });
            }
            else
            {
                fixedSizeCombo = new ComboBox { Width = 160, Height = 26 };
                // ToList copies sizes, so later changes to the caller's list do not reach the
                // combo.
                fixedSizeCombo.ItemsSource = sizes.ToList();
                row.Children.Add(fixedSizeCombo);
            }
            sizePanel.Children.Add(row);
            // Without a size group the size controls are still built but never shown, so
            // ApplyOptions can fill them, and ReadOptions ignores them.
            if (sizeGroup)
                panel.Children.Add(DialogHelpers.CreateLabeledRow("Size", sizePanel));

            commentsBox = new TextBox { Height = 26, Margin = new Thickness(0, 6, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Comments", commentsBox));
            markBox = new TextBox { Height = 26, Margin = new Thickness(0, 4, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Mark", markBox));

            // The recents panel exists only in pinned mode with a size group; ShowLastDrawn
            // returns early when it is missing and makes it visible on first call.
            if (pinned && sizeGroup)
            {
                StackPanel last = new StackPanel { Visibility = Visibility.Collapsed };
                last.Children.Add(DialogHelpers.CreateHeading("Last " + itemName + " drawn"));
                lastDrawnText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
                last.Children.Add(lastDrawnText);
                lastWidthCombo = new ComboBox { Height = 26, MaxDropDownHeight = 360 };
                last.Children.Add(DialogHelpers.CreateLabeledRow(rectangular ? "Width" : "Size", lastWidthCombo));
                lastHeightCombo = new ComboBox { Height = 26, MaxDropDownHeight = 360 };
                lastHeightRow = DialogHelpers.CreateLabeledRow("Height", lastHeightCombo);
                // ReportPickedSize uses this visibility to decide whether to report a height.
                lastHeightRow.Visibility = rectangular ? Visibility.Visible : Visibility.Collapsed;
                last.Children.Add(lastHeightRow);
                lastWidthCombo.SelectionChanged += OnLastWidthChanged;
                lastHeightCombo.SelectionChanged += OnLastHeightChanged;
                lastDrawnPanel = last;
                panel.Children.Add(last);
            }

            // The Auto button resets the controls to the defaults in both modes; in pinned mode a
            // second handler added below also pushes the result.
            Button autoButton = ButtonStyles.CreateCancelButton("Auto");
            autoButton.ToolTip = "Back to what the tool picks by itself";
            autoButton.Click += OnAutoClick;
            DockPanel dock = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(autoButton, Dock.Left);
            dock.Children.Add(autoButton);
            if (pinned)
            {
                finishButton = new Button
                {
                    Content = "Finish (Esc)",
                    MinWidth = 110,
                    Padding = new Thickness(8, 3, 8, 3),
                    ToolTip = "End the tool (as Esc in the view)"
                };
                finishButton.Click += OnFinishClick;
                DockPanel.SetDock(finishButton, Dock.Right);
                dock.Children.Add(finishButton);
            }
            else
            {
                // TryAccept is handed over as the accept step, and it refuses to accept while the
                // fixed size cannot be read.
                FrameworkElement buttons = DialogHelpers.CreateDialogButtons(this, "OK", TryAccept);
                buttons.Margin = new Thickness(0);
                DockPanel.SetDock(buttons, Dock.Right);
                dock.Children.Add(buttons);
            }
            panel.Children.Add(dock);

            Content = panel;
            // Setting isLoading around the first fill keeps the hooks silent, and in pinned mode
            // the change handlers are only attached afterwards anyway.
            isLoading = true;
            // Options from a previous run take priority; the defaults fill in when there are none.
            ApplyOptions(current ?? defaultOptions);
            isLoading = false;

            if (pinned)
            {
                // systemCombo and fixedSizeCombo may be null, depending on the systems list and on
                // rectangular, so the loop skips them.
                ComboBox[] combos = new ComboBox[] { typeCombo, systemCombo, levelCombo, sizeModeCombo, fixedSizeCombo };
                foreach (ComboBox combo in combos)
                {
                    if (combo != null)
                        combo.SelectionChanged += OnOptionSelectionChanged;
                }
                // Width and height boxes exist only for rectangular items.
                TextBox[] boxes = new TextBox[] { widthBox, heightBox, commentsBox, markBox };
                foreach (TextBox box in boxes)
                {
                    if (box != null)
                        box.TextChanged += OnOptionTextChanged;
                }
                // Checked fires only on the radio that becomes checked, so a switch between Auto
                // and Fixed pushes once rather than twice.
                autoSizeRadio.Checked += OnAutoSizeChecked;
                fixedSizeRadio.Checked += OnFixedSizeChecked;
                // Click handlers run in the order they were added, so this push comes after
                // OnAutoClick has reset the controls; each control changed during the reset has
                // already pushed as well.
                autoButton.Click += OnAutoPushClick;
                // Preview key handling lets Escape be caught before any focused control sees it.
                PreviewKeyDown += OnPreviewKeyDown;
            }
        }

        /// <summary>Show the pinned editor non-modally next to the Revit window (no dialog
        /// result).</summary>
        public static OptionsWindow ShowPanel(
            IntPtr owner,
            string title, string itemName, System.Collections.Generic.IList<NamedTypeId> types,
            System.Collections.Generic.IList<NamedTypeId> systems, System.Collections.Generic.IList<NamedTypeId> levels, System.Collections.Generic.IList<string> sizes,
            bool rectangular, bool reserved, bool sizeGroup,
            PipeEndMove defaultOptions, PipeEndMove current, double? left = null, double? top = null)
        {
            OptionsWindow window = new OptionsWindow(title, itemName, types, systems, levels, sizes, rectangular, reserved, sizeGroup, defaultOptions, current, true);
            window.ownerHandle = owner;
            // The panel opens without taking activation, so keyboard focus stays with Revit while
            // the tool runs.
            window.ShowActivated = false;
            window.ResizeMode = ResizeMode.CanMinimize;
            new WindowInteropHelper(window).Owner = owner;
            // A saved position is only used when both coordinates are given; otherwise the panel
            // centers on its owner.
            if (left != null && top != null)
            {
                // Restore where the owner left this panel's screen position.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = left.Value;
                window.Top = top.Value;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.Show();
            return window;
        }

        /// <summary>Pinned mode: the options as they stand in the controls, or null when a
        /// fixed size is invalid.</summary>
        public PipeEndMove CaptureOptions()
        {
            // Quiet read: an invalid fixed size gives null without a message box.
            return ReadOptions(true);
        }

        /// <summary>Set the "last drawn" recents next to the Size rows.
        /// <paramref name="label"/> is the name shown as a label, <paramref name="widths"/> the
        /// samples of one row (all rows when there's no height) and <paramref name="lastWidth"/> the
        /// most recent sample (the closest one is pre-selected); <paramref name="heights"/> /
        /// <paramref name="lastHeight"/> add an independent height list (e.g. rectangular duct). Changing a
        /// selection reports the size(s) via the picked-size hook (<see cref="AddOptionsChanged(Action{double[]})"/>).</summary>
        public void ShowLastDrawn(string label, System.Collections.Generic.IList<SizeChoice> widths, double lastWidth, System.Collections.Generic.IList<SizeChoice> heights, double lastHeight)
        {
            // Modal windows and items without a size group have no recents panel, so the call is
            // ignored.
            if (lastDrawnPanel == null) return;
            // Changing ItemsSource and SelectedItem raises SelectionChanged; isLoading makes
            // ReportPickedSize ignore it so only user picks reach the tool.
            isLoading = true;
            lastDrawnPanel.Visibility = Visibility.Visible;
            lastDrawnText.Text = label;
            lastWidthCombo.ItemsSource = widths;
            // Preselects the sample nearest the last drawn size: samples 300, 400 and 500 with
            // lastWidth 420 select 400; on a tie OrderBy keeps list order so the earlier one wins;
            // an empty list selects nothing.
            lastWidthCombo.SelectedItem = widths.OrderBy(choice => Math.Abs(choice.Value - lastWidth)).FirstOrDefault();
            // A null heights argument leaves the height combo's current items and selection
            // unchanged.
            if (heights != null)
            {
                lastHeightCombo.ItemsSource = heights;
                lastHeightCombo.SelectedItem = heights.OrderBy(choice => Math.Abs(choice.Value - lastHeight)).FirstOrDefault();
            }
            isLoading = false;
        }

        /// <summary>Report the recents' selection (combo change) to the hook, as [width] or
        /// [width, height] when a height list is shown.</summary>
        private void ReportPickedSize()
        {
            if (isLoading) return;
            // With nothing selected in the width list nothing is reported.
            if (!(lastWidthCombo.SelectedItem is SizeChoice width)) return;
            double[] picked;
            // The height is added only when the height row is visible and has a selection;
            // otherwise a one-element array is sent.
            if (lastHeightRow.Visibility == Visibility.Visible && lastHeightCombo.SelectedItem is SizeChoice height)
                picked = new double[] { width.Value, height.Value };
            else
                picked = new double[] { width.Value };
            sizePicked?.Invoke(picked);
        }

        /// <summary>Send the controls (as a <see cref="PipeEndMove"/>) to the hook — pinned mode only.</summary>
        private void PushOptions()
        {
            if (isLoading) return;
            // While a fixed width or height is empty or unparsable, ReadOptions returns null and
            // nothing is pushed, so the tool keeps its last valid options.
            PipeEndMove options = ReadOptions(true);
            if (options != null)
                optionsChanged?.Invoke(options);
        }

        /// <summary>Post Esc (key down and up) to the owner window so the running tool ends,
        /// as the <c>Finish (Esc)</c> button does. Does nothing without an owner handle.</summary>
        public void SendEscape()
        {
            // Zero in modal mode, where no owner handle is stored.
            if (ownerHandle == nint.Zero)
                return;
            // 256, 257 and 27 match the WmKeyDown, WmKeyUp and VkEscape constants; posting the key
            // down and then the key up queues a full Escape press on the owner without waiting for
            // it to be handled.
            PostMessage(ownerHandle, 256, (nint)27, nint.Zero);
            PostMessage(ownerHandle, 257, (nint)27, nint.Zero);
        }

        public static PipeEndMove ShowModal(
            IntPtr owner,
            string title, string itemName, System.Collections.Generic.IList<NamedTypeId> types,
            System.Collections.Generic.IList<NamedTypeId> systems,
            System.Collections.Generic.IList<NamedTypeId> levels,
            System.Collections.Generic.IList<string> sizes,
            bool rectangular, bool reserved, bool sizeGroup,
            PipeEndMove defaultOptions, PipeEndMove current)
        {
            OptionsWindow dialog = new OptionsWindow(title, itemName, types, systems, levels, sizes, rectangular, reserved, sizeGroup, defaultOptions, current, false);
            new WindowInteropHelper(dialog).Owner = owner;
            // A null or false dialog result, from Cancel or from closing the window, gives null to
            // the caller.
            if (!dialog.ShowDialog().GetValueOrDefault())
                return null;
            return dialog.CurrentOptions();
        }

        private static ComboBox CreateTypeCombo(System.Collections.Generic.IList<NamedTypeId> items)
        {
            ComboBox combo = new ComboBox
            {
                ItemsSource = items.ToList(),
                Height = 26,
                Margin = new Thickness(0, 4, 0, 0),
                IsTextSearchEnabled = true
            };
            // Keyboard text search matches on each item's Name property.
            TextSearch.SetTextPath(combo, "Name");
            return combo;
        }

        private static void SelectMatching(ComboBox combo, NamedTypeId target)
        {
            // ItemsSource is the list copied in CreateTypeCombo, so every item is a NamedTypeId.
            System.Collections.Generic.List<NamedTypeId> list = ((System.Collections.IEnumerable)combo.ItemsSource).Cast<NamedTypeId>().ToList();
            // Matching goes by TypeId first, where items with a null TypeId must also match on
            // name; then by name alone; then the first item. A null target selects the first item,
            // which for levels is the Auto entry.
            combo.SelectedItem = target == null
                ? list.FirstOrDefault()
                : list.FirstOrDefault(item => object.Equals(item.TypeId, target.TypeId) && (item.TypeId != null || item.Name == target.Name))
                    ?? list.FirstOrDefault(item => item.Name == target.Name)
                    ?? list.FirstOrDefault();
        }

        private void ApplyOptions(PipeEndMove options)
        {
            // Type, system and size mode fall back to the defaults when null, but the level does
            // not, so a null Reference selects the Auto level.
            SelectMatching(typeCombo, options.Start ?? defaults.Start);
            if (systemCombo != null)
                SelectMatching(systemCombo, options.Finish ?? defaults.Finish);
            SelectMatching(levelCombo, options.Reference);
            if (sizeModeCombo != null)
                sizeModeCombo.SelectedItem = sizeModeCombo.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => string.Equals((string)item.Tag, options.StartLabel ?? defaults.StartLabel, StringComparison.OrdinalIgnoreCase))
                    ?? sizeModeCombo.Items[0];
            // Rectangular counts as fixed only when both sizes are positive: StartOffset 24 with
            // EndOffset 0 checks Auto, yet the width box still shows 24 and the height box is
            // empty.
            bool isFixed = isRectangular
                ? (options.StartOffset > 0 && options.EndOffset > 0)
                : options.EndLabel != null;
            autoSizeRadio.IsChecked = !isFixed;
            fixedSizeRadio.IsChecked = isFixed;
            if (isRectangular)
            {
                widthBox.Text = options.StartOffset > 0 ? LengthUnits.FormatForSpec(SpecTypeId.DuctSize, options.StartOffset) : "";
                heightBox.Text = options.EndOffset > 0 ? LengthUnits.FormatForSpec(SpecTypeId.DuctSize, options.EndOffset) : "";
            }
            else
            {
                // A label missing from the sizes list leaves no selection while Fixed may still be
                // checked, so reading then fails with "Choose the fixed size."
                fixedSizeCombo.SelectedItem = options.EndLabel != null && fixedSizeCombo.Items.Contains(options.EndLabel) ? options.EndLabel : null;
            }
            commentsBox.Text = options.Description ?? "";
            markBox.Text = options.Label ?? "";
        }

        private bool TryAccept()
        {
            // The non-quiet read shows a message box and returns null on an invalid fixed size,
            // which keeps the dialog open.
            PipeEndMove options = ReadOptions(false);
            if (options == null)
            {
                return false;
            }
            result = options;
            return true;
        }

        private PipeEndMove ReadOptions(bool quiet)
        {
            PipeEndMove options = new PipeEndMove();
            options.Start = typeCombo.SelectedItem as NamedTypeId;
            options.Finish = (systemCombo?.SelectedItem as NamedTypeId);
            // The Auto level entry has a null TypeId and becomes a null Reference.
            options.Reference = ((levelCombo.SelectedItem as NamedTypeId)?.TypeId == null ? null : levelCombo.SelectedItem as NamedTypeId);
            options.StartLabel = (sizeModeCombo?.SelectedItem is ComboBoxItem modeItem ? modeItem.Tag : null) as string;
            // Comments and Mark are stored trimmed, so text of only spaces becomes empty.
            options.Description = commentsBox.Text.Trim();
            options.Label = markBox.Text.Trim();
            // read refers to the same object as options, so the size fields below are set on the
            // value that is returned.
            PipeEndMove read = options;
            // Without a size group both size labels are cleared; the offsets are never set and
            // keep whatever a new PipeEndMove holds.
            if (!hasSizeGroup)
            {
                read.StartLabel = null;
                read.EndLabel = null;
            }
            else if (fixedSizeRadio.IsChecked == true)
            {
                if (isRectangular)
                {
                    double width;
                    double height;
                    // Both boxes must parse and both must be positive; an empty height box or a 0
                    // fails the whole read.
                    if (!LengthUnits.TryParseForSpec(SpecTypeId.DuctSize, widthBox.Text, out width) || !LengthUnits.TryParseForSpec(SpecTypeId.DuctSize, heightBox.Text, out height) || width <= 0.0 || height <= 0.0)
                    {
                        if (!quiet)
                        {
                            // The message wording follows whatever LengthUnits.IsImperialFor
                            // returns for duct sizes.
                            System.Windows.MessageBox.Show(this, LengthUnits.IsImperialFor((Document)null, SpecTypeId.DuctSize) ? "Type the fixed width and height in inches (e.g. 24 or 24\")." : "Type the fixed width and height in mm.", Title);
                        }
                        return null;
                    }
                    read.StartOffset = width;
                    read.EndOffset = height;
                }
                else
                {
                    if (fixedSizeCombo.SelectedItem == null)
                    {
                        if (!quiet)
                        {
                            System.Windows.MessageBox.Show(this, "Choose the fixed size.", Title);
                        }
                        return null;
                    }
                    // The selected item is one of the size strings, stored as the fixed size
                    // label.
                    read.EndLabel = (string)fixedSizeCombo.SelectedItem;
                }
            }
            return read;
        }

        /// <summary>Tell the pinned-panel host the pin toggle just changed.</summary>
        private void OnPinClick(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox state reports as false.
            this.pinChanged?.Invoke(pinCheckBox.IsChecked.GetValueOrDefault());
        }

        /// <summary>Width/size recents change (pinned mode): report the new selection to the tool.</summary>
        private void OnLastWidthChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReportPickedSize();
        }

        /// <summary>Height recents change (pinned mode): report the new selection to the tool.</summary>
        private void OnLastHeightChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReportPickedSize();
        }

        private void OnAutoClick(object sender, RoutedEventArgs e)
        {
            // Not wrapped in isLoading, so in pinned mode each control it changes runs PushOptions
            // as well.
            ApplyOptions(defaults);
        }

        /// <summary>Finish button (pinned mode): as Escape in the view.</summary>
        private void OnFinishClick(object sender, RoutedEventArgs e)
        {
            SendEscape();
        }

        private void OnOptionSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            PushOptions();
        }

        private void OnOptionTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PushOptions();
        }

        private void OnAutoSizeChecked(object sender, RoutedEventArgs e)
        {
            PushOptions();
        }

        private void OnFixedSizeChecked(object sender, RoutedEventArgs e)
        {
            PushOptions();
        }

        private void OnAutoPushClick(object sender, RoutedEventArgs e)
        {
            PushOptions();
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is taken over only while the tool runs (Finish enabled); otherwise the key
            // reaches the panel's controls as usual.
            if (e.Key == System.Windows.Input.Key.Escape && finishButton != null && finishButton.IsEnabled)
            {
                // Marking it handled stops the key from going on to the control that has focus.
                e.Handled = true;
                SendEscape();
            }
        }

        /// <summary>
        /// Same values as the literals SendEscape posts.
        /// </summary>
        private const int WmKeyDown = 0x100;
        private const int WmKeyUp = 0x101;
        private const int VkEscape = 0x1B;

        /// <summary>
        /// Win32 PostMessage from user32 queues the message on the target window's thread and
        /// returns without waiting.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    }
}
