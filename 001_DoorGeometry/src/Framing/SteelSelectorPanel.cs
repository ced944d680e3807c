/*
 * Shows a panel of eight labelled drop-downs for choosing support steel sizes, and reads or writes
 * those choices as a SupportDimensions value. Each drop-down item stores its raw number in Tag.
 * GetSelection and SetSelection map each combo to one SupportDimensions property. ApplySpec
 * enables or dims rows for a given HangerType, and it runs again whenever the cross bar choice
 * changes. Any selection change in any combo raises Changed, so a host can redraw from
 * GetSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

internal sealed class SteelSelectorPanel : StackPanel
{
    /// <summary>
    /// Every rod entry uses the same icon index. The value 0 is labelled "By the run's size", and
    /// any other value is labelled M plus its whole number, so 10 becomes "M10".
    /// </summary>
    private readonly ComboBox rodCombo = CreateCombo(SupportDimensions.RodSizes, static (double value) => 4, (double value) => (value == 0.0) ? "By the run's size" : ("M" + value.ToString("0")));
    /// <summary>
    /// The tag values of the cross bar entries double as the codes ApplySpec reads: 1 is strut
    /// channel, 2 is angle, 3 is thin C, and anything else is "By the type". Each entry's icon
    /// index is its code cast to int.
    /// </summary>
    private readonly ComboBox crossBarCombo = CreateCombo(SupportDimensions.StrutSpacings, static (double value) => (int)value, delegate(double value)
    {
        if (value == 1.0)
        {
            return "Strut channel";
        }
        return (value == 2.0) ? "Angle" : ((value == 3.0) ? "Thin C (lipped)" : "By the type");
    });
    /// <summary>
    /// Thin C labels come from FormatCode on a throwaway SupportDimensions with only RunWidth set
    /// to the entry value.
    /// </summary>
    private readonly ComboBox thinCCombo = CreateCombo(SupportDimensions.SpanSizes, static (double value) => 3, (double value) => new SupportDimensions
    {
        RunWidth = value
    }.FormatCode());
    private readonly ComboBox strutCombo = CreateCombo(SupportDimensions.ChannelHeights, static (double value) => 1, (double value) => "Strut 41 x " + value.ToString("0"));
    /// <summary>
    /// The label repeats the value for both legs and appends BoltCount of a throwaway instance with
    /// ClearHeight set. For 50 it reads "Angle 50 x 50 x " followed by that count.
    /// </summary>
    private readonly ComboBox angleCombo = CreateCombo(SupportDimensions.ClearHeights, static (double value) => 2, (double value) => string.Format("Angle {0:0} x {0:0} x {1:0}", value, new SupportDimensions
    {
        ClearHeight = value
    }.BoltCount()));
    private readonly ComboBox uBoltCombo = CreateCombo(SupportDimensions.PlateThicknesses, static (double value) => 6, (double value) => "Ø" + value.ToString("0") + " bar");
    private readonly ComboBox anchorPlateCombo = CreateCombo(SupportDimensions.RunWidths, static (double value) => 5, (double value) => value.ToString("0") + " x " + value.ToString("0") + " plate");
    private readonly ComboBox basePlateCombo = CreateCombo(SupportDimensions.BarLengths, static (double value) => 5, (double value) => (value == 0.0) ? "By the type" : (value.ToString("0") + " x " + value.ToString("0") + " plate"));
    /// <summary>
    /// Holds the eight row grids in the order the constructor adds them. ApplySpec's rowEnabled
    /// array is matched to it index by index.
    /// </summary>
    private readonly List<FrameworkElement> rows = new List<FrameworkElement>();
    /// <summary>
    /// The last arguments given to ApplySpec are kept so OnCrossBarChanged can reapply them.
    /// </summary>
    private HangerType hangerType;
    private bool includeOptional;
    private bool allowEdit = true;
    private EventHandler changed;

    public event EventHandler Changed
    {
        add
        {
            // Lock-free add: the combined delegate is stored only if the field still holds the
            // value read. If another thread changed it meanwhile, the loop retries with the newer
            // value.
            EventHandler eventHandler = changed;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                eventHandler = System.Threading.Interlocked.CompareExchange(ref changed, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }
        remove
        {
            // Same retry loop as add, but removes the handler.
            EventHandler eventHandler = changed;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                eventHandler = System.Threading.Interlocked.CompareExchange(ref changed, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }
    }

    public SteelSelectorPanel()
    {
        base.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
        base.Children.Add(new TextBlock
        {
            Text = "Steel (mm)",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
        });
        // Each row is a two-column grid: a fixed 130-pixel label column and a star column that
        // takes the rest for the combo.
        foreach (Tuple<string, ComboBox> item in new Tuple<string, ComboBox>[8]
        {
            Tuple.Create("Threaded rod", rodCombo),
            Tuple.Create("Cross bar steel", crossBarCombo),
            Tuple.Create("Strut channel", strutCombo),
            Tuple.Create("Angle", angleCombo),
            Tuple.Create("Thin C", thinCCombo),
            Tuple.Create("U-bolt", uBoltCombo),
            Tuple.Create("Anchor plate (top)", anchorPlateCombo),
            Tuple.Create("Base plate", basePlateCombo)
        })
        {
            Grid grid = new Grid
            {
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(130.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            TextBlock element = new TextBlock
            {
                Text = item.Item1,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The combo goes in column 1. The label stays in the default column 0.
            Grid.SetColumn(item.Item2, 1);
            grid.Children.Add(element);
            grid.Children.Add(item.Item2);
            rows.Add(grid);
            base.Children.Add(grid);
        }
        // These handlers are attached after CreateCombo has already preselected index 0, so
        // building the panel raises neither handler.
        crossBarCombo.SelectionChanged += OnCrossBarChanged;
        ComboBox[] combos = new ComboBox[8] { rodCombo, crossBarCombo, thinCCombo, strutCombo, angleCombo, uBoltCombo, anchorPlateCombo, basePlateCombo };
        foreach (ComboBox comboBox in combos)
        {
            comboBox.SelectionChanged += OnSelectionChanged;
        }
    }

    /// <summary>
    /// Reads each combo's tag into one property. A combo with no selection contributes 0.
    /// </summary>
    public SupportDimensions GetSelection()
    {
        return new SupportDimensions
        {
            BaseOffset = GetValue(rodCombo),
            ChannelKind = GetValue(crossBarCombo),
            RunWidth = GetValue(thinCCombo),
            ChannelHeight = GetValue(strutCombo),
            ClearHeight = GetValue(angleCombo),
            PostWidth = GetValue(uBoltCombo),
            BarLength = GetValue(anchorPlateCombo),
            StrutSpacing = GetValue(basePlateCombo)
        };
    }

    /// <summary>
    /// Each combo snaps to its closest entry, so values beyond a list's range land on its first or
    /// last item. Every combo whose selection moves raises Changed.
    /// </summary>
    public void SetSelection(SupportDimensions dimensions)
    {
        SelectNearest(rodCombo, dimensions.BaseOffset);
        SelectNearest(crossBarCombo, dimensions.ChannelKind);
        SelectNearest(thinCCombo, dimensions.RunWidth);
        SelectNearest(strutCombo, dimensions.ChannelHeight);
        SelectNearest(angleCombo, dimensions.ClearHeight);
        SelectNearest(uBoltCombo, dimensions.PostWidth);
        SelectNearest(anchorPlateCombo, dimensions.BarLength);
        SelectNearest(basePlateCombo, dimensions.StrutSpacing);
    }

    /// <summary>
    /// The arguments are stored before the null check. A later cross bar change then reuses them
    /// even when type is null, and in that case the row states are left as they were.
    /// </summary>
    public void ApplySpec(HangerType type, bool optional, bool editable = true)
    {
        hangerType = type;
        includeOptional = optional;
        allowEdit = editable;
        if (type == null)
        {
            return;
        }
        bool isHanging = type.Style == BundleKind.Hanging;
        bool isRound = type.Key == "round-clevis" || type.Key == "round-ring";
        int crossBar = (int)GetValue(crossBarCombo);
        // Example: with cross bar code 0 and key "rect-trapeze", both the strut and angle rows are
        // enabled. With code 0 and any other non-round key, only strut is enabled. Round keys
        // disable the cross bar, strut, angle and thin C rows whatever the code.
        bool useStrut = !isRound && (crossBar == 1 || crossBar == 0);
        bool useAngle = !isRound && (crossBar == 2 || (crossBar == 0 && type.Key == "rect-trapeze"));
        bool useThinC = !isRound && crossBar == 3;
        // The order must match rows: rod, cross bar, strut, angle, thin C, U-bolt, anchor plate,
        // base plate.
        bool[] rowEnabled = new bool[8]
        {
            isHanging,
            !isRound,
            useStrut,
            useAngle,
            useThinC,
            type.Key == "round-stand" || (optional && type.HasUBolt),
            isHanging && editable,
            !isHanging
        };
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].IsEnabled = rowEnabled[i];
            // Disabled rows stay visible but are dimmed to 40% opacity.
            rows[i].Opacity = (rowEnabled[i] ? 1.0 : 0.4);
        }
    }

    /// <summary>
    /// Builds one item per value, each showing an icon and a text label side by side. The raw
    /// double is kept in Tag for GetValue and SelectNearest.
    /// </summary>
    private static ComboBox CreateCombo(double[] values, Func<double, int> iconFor, Func<double, string> labelFor)
    {
        ComboBox comboBox = new ComboBox
        {
            Height = 28.0
        };
        foreach (double value in values)
        {
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            stackPanel.Children.Add(new SymbolIcon(iconFor(value)));
            stackPanel.Children.Add(new TextBlock
            {
                Text = labelFor(value),
                VerticalAlignment = VerticalAlignment.Center
            });
            comboBox.Items.Add(new ComboBoxItem
            {
                Content = stackPanel,
                Tag = value
            });
        }
        comboBox.SelectedIndex = 0;
        return comboBox;
    }

    private static double GetValue(ComboBox comboBox)
    {
        // No selection yields 0.0, the same number several lists label "By the ..." or "By the
        // run's size".
        if (!(comboBox.SelectedItem is ComboBoxItem comboBoxItem))
        {
            return 0.0;
        }
        return (double)comboBoxItem.Tag;
    }

    private static void SelectNearest(ComboBox comboBox, double value)
    {
        // OrderBy is stable, so ties go to the earlier item. With entries 10 and 12, a target of
        // 11 selects 10.
        ComboBoxItem comboBoxItem = comboBox.Items.OfType<ComboBoxItem>().OrderBy((ComboBoxItem item) => Math.Abs((double)item.Tag - value))
            .FirstOrDefault();
        // An empty combo yields null here and its selection is left unchanged.
        if (comboBoxItem != null)
        {
            comboBox.SelectedItem = comboBoxItem;
        }
    }

    private void OnCrossBarChanged(object sender, SelectionChangedEventArgs e)
    {
        // Re-evaluates which rows are enabled, because useStrut, useAngle and useThinC depend on
        // the new cross bar code.
        ApplySpec(hangerType, includeOptional, allowEdit);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        changed?.Invoke(this, EventArgs.Empty);
    }
}
