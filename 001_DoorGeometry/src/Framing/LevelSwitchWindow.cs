/*
 * Builds the Switch Level dialog for a list of elements and levels. Each element gets a checkbox
 * row and an offset line beneath it, and changing the chosen level rewrites every offset line. The
 * combo box lists the levels in the order given, so its selected index maps straight onto that
 * list. After the dialog closes, the caller reads TargetLevel and SelectedElements from the
 * returned window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using App.Commands;
using Autodesk.Revit.DB;
using WindowGeometry;

namespace Framing;

/// <summary>
/// Switch Level's dialog: the new level, and a row per element with its current level and offset
/// and the offset it gets on the new level; elements that cannot change level are listed greyed.
/// </summary>
public sealed class LevelSwitchWindow : Window
{
    private readonly List<ElementLevelAccessor> accessors;
    private readonly List<Level> levels;
    private readonly ComboBox levelBox = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly StackPanel rows = new();
    /// <summary>
    /// Ties each row's checkbox and offset line to its element. SelectedElements and ShowOffsets
    /// both walk this list.
    /// </summary>
    private readonly List<(CheckBox Tick, ElementLevelAccessor Accessor, TextBlock NewOffset)> items = new();

    private LevelSwitchWindow(List<ElementLevelAccessor> accessors, List<Level> levels)
    {
        this.accessors = accessors;
        this.levels = levels;
        DialogHelpers.ConfigureDialogWindow(this, "Switch Level", 560);
        StackPanel root = new() { Margin = new Thickness(16) };
        // The combo box items are built in the same order as levels. TargetLevel depends on this
        // when it indexes levels with SelectedIndex.
        levelBox.ItemsSource = levels.Select(l => l.Name + "  (" + LengthUnits.FormatMetres(l.Elevation) + ")").ToList();
        root.Children.Add(DialogHelpers.CreateLabeledRow("New level", levelBox));
        foreach (ElementLevelAccessor accessor in accessors)
        {
            // An element with a Label cannot change level. Its box starts unticked and cannot be
            // ticked, so SelectedElements never returns it.
            CheckBox tick = new() { IsChecked = accessor.Label == null, IsEnabled = accessor.Label == null, Content = accessor.Describe() };
            TextBlock newOffset = new() { Margin = new Thickness(22, 0, 0, 6), Foreground = ButtonStyles.TextBrush };
            rows.Children.Add(tick);
            rows.Children.Add(newOffset);
            items.Add((tick, accessor, newOffset));
        }
        root.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The Switch button needs a chosen level and at least one ticked element.
        root.Children.Add(DialogHelpers.CreateDialogButtons(this, "Switch", () => TargetLevel() != null && SelectedElements().Count > 0));
        Content = root;
        // The handler is attached before SelectedIndex is set below, so that first selection
        // already fills every offset line.
        levelBox.SelectionChanged += (sender, e) => ShowOffsets();
        // The first level none of the elements is on yet.
        Level first = levels.FirstOrDefault(l => accessors.All(a => a.Level?.Id != l.Id)) ?? levels[0];
        levelBox.SelectedIndex = levels.IndexOf(first);
    }

    /// <summary>Null when the user cancels.</summary>
    public static LevelSwitchWindow ShowModal(nint owner, List<ElementLevelAccessor> accessors, List<Level> levels)
    {
        LevelSwitchWindow window = new(accessors, levels);
        new WindowInteropHelper(window).Owner = owner;
        // Returns the window itself, not a result, so its selection stays readable after the
        // dialog has closed.
        return window.ShowDialog() == true ? window : null;
    }

    /// <summary>
    /// An index of -1, meaning nothing is selected, gives null.
    /// </summary>
    public Level TargetLevel() => levelBox.SelectedIndex < 0 ? null : levels[levelBox.SelectedIndex];

    public List<ElementLevelAccessor> SelectedElements() => items.Where(i => i.Tick.IsChecked == true).Select(i => i.Accessor).ToList();

    private void ShowOffsets()
    {
        Level target = TargetLevel();
        foreach ((CheckBox tick, ElementLevelAccessor accessor, TextBlock newOffset) in items)
        {
            // A Label replaces the offset line. Otherwise the line shows the current level's name
            // ("?" when there is none) and offset, then the target level's name and the element's
            // offset relative to it.
            newOffset.Text = accessor.Label ?? $"'{accessor.Level?.Name ?? "?"}' {Offset(accessor.Elevation)} -> '{target?.Name}' {Offset(target == null ? null : accessor.ElevationRelativeTo(target))}";
        }
    }

    /// <summary>
    /// Converts the internal length to millimetres and shows it as whole millimetres. A null value
    /// shows as "-".
    /// </summary>
    private static string Offset(double? value) => value == null ? "-" : LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(value.Value), "0");
}
