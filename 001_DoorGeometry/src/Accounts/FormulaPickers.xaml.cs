/*
 * Modal WPF dialog that lets the user pick one conversion group and a target kind in it, plus an
 * element type for surfaces, and returns that choice. Show ties the window to a native owner and
 * returns a ConversionChoice only when the dialog ends with a true result. Each group row pairs a
 * radio button with a combo box. Checking a radio runs SelectGroup, which enables only that
 * group's combo, toggles the type combo and rewrites the hint and button text from
 * selectionCounts. Changing the surface combo reloads types through the supplied callbacks, and
 * the convert button builds the result in Confirm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using Framing;
using WindowGeometry;

namespace Accounts;

public sealed partial class ConvertDialog : Window
{
    /// <summary>
    /// Number of already selected elements per group. SelectGroup indexes this directly, so every
    /// selectable group needs an entry or the lookup throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ConvertGroup, int> selectionCounts = [];

    private readonly Dictionary<ConvertGroup, RadioButton> radioButtons;

    private readonly Dictionary<ConvertGroup, ComboBox> comboBoxes;

    private readonly ComboBox typeComboBox;

    private readonly Button convertButton;

    private readonly TextBlock hintText;

    /// <summary>
    /// Returns the element types available for a surface kind. RefreshTypes fills the type combo
    /// from it.
    /// </summary>
    private readonly Func<SurfaceKind, IList<SymbolReference>> typeProvider;

    /// <summary>
    /// Gives the type name to preselect for a surface kind. If no listed type matches, RefreshTypes
    /// falls back to the first type.
    /// </summary>
    private readonly Func<SurfaceKind, string> defaultTypeName;

    /// <summary>
    /// Group of the last checked radio. Confirm reads this group's combo to build the result.
    /// </summary>
    private ConvertGroup currentGroup;

    private ConversionChoice result;

    private ConversionChoice GetResult() => result;

    private void SetResult(ConversionChoice value) => result = value;

    public static ConversionChoice? Show(
        nint owner,


        IList<MepKind> mepKinds,


        IList<SurfaceKind> surfaceKinds,

        Func<SurfaceKind, IList<SymbolReference>> typeProvider,

        Func<SurfaceKind, string> defaultTypeName)
    {
        var window = new ConvertDialog(mepKinds, surfaceKinds, typeProvider, defaultTypeName);
        // Setting Owner on the interop helper parents the WPF window to the native window handle.
        // The helper itself is not kept.
        new WindowInteropHelper(window) { Owner = owner };
        // A cancelled or closed dialog gives null. Only Confirm sets DialogResult to true, and it
        // stores the result first.
        return window.ShowDialog() != true ? null : window.GetResult();
    }

    private ComboBox AddGroupRow(StackPanel panel, ConvertGroup group, string title, string description, List<KindOption> options, string kindName)
    {
        var radio = new RadioButton
        {
            GroupName = "group",
            Margin = new(0, 14, 0, 0),
            Content = new TextBlock
            {
                Inlines = {
                    new Run(title) { FontWeight = FontWeights.SemiBold },
                    new Run("   " + description) { Foreground = Brushes.DimGray }
                }
            }
        };
        // The lambda captures this row's group, so checking the radio switches the dialog state to
        // that group.
        radio.Checked += (_, _) => this.SelectGroup(group);
        radioButtons[group] = radio;
        panel.Children.Add(radio);
        var combo = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var option in options)
            combo.Items.Add(new ComboBoxItem { Content = option.GetName(), Tag = option, IsEnabled = !option.IsFallback() });
        // Preselects the first enabled option whose name, with spaces removed, differs from
        // kindName. For example, option "Round Duct" is skipped when kindName is "RoundDuct".
        // First throws InvalidOperationException if no option qualifies.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>()
            .First(a => a.IsEnabled && ((KindOption)a.Tag).GetName().Replace(" ", "") != kindName);
        var grid = new Grid { Margin = new(26, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new() { Width = new(90) });
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(new TextBlock { Text = "Convert to", Foreground = ButtonStyles.TextBrush,
            VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(combo, 1);
        grid.Children.Add(combo);
        panel.Children.Add(grid);
        comboBoxes[group] = combo;
        return combo;
    }

    private void SelectGroup(ConvertGroup group)
    {
        currentGroup = group;
        foreach (var kvp in comboBoxes)
            kvp.Value.IsEnabled = kvp.Key == group;
        // Element types apply only to surfaces, so the type combo is usable only while that group
        // is current.
        typeComboBox.IsEnabled = group == ConvertGroup.Surface;
        var count = selectionCounts[group];
        // Sums the counts of all other groups. For example, counts {A:3, B:2, C:1} with B selected
        // give count 2 and otherCount 4.
        var otherCount = selectionCounts.Where(a => a.Key != group).Sum(a => a.Value);
        // When hintText is null, only the group and the enabled states change, and the hint and
        // button text stay as they were.
        if (hintText is null) return;
        hintText.Text = count > 0
            ? $"{count} selected element(s) of this group will be converted.{(otherCount > 0 ? $" {otherCount} selected element(s) of other groups are left out." : "")}"
            : "Nothing of this group is selected: after this, click the elements (only this group can be picked), then Finish.";
        // A zero count turns the button into a prompt to pick elements instead of a convert
        // action.
        convertButton.Content = count > 0 ? $"Convert {count}" : "Select elements...";
    }

    private void RefreshTypes()
    {
        var option = (KindOption)((ComboBoxItem)comboBoxes[ConvertGroup.Surface].SelectedItem).Tag;
        // Value throws InvalidOperationException if the selected surface option carries no surface
        // kind.
        var types = typeProvider(option.GetSurfaceKind()!.Value);
        var kindKey = defaultTypeName(option.GetSurfaceKind()!.Value);
        typeComboBox.ItemsSource = types;
        // Prefers the type whose name matches defaultTypeName, otherwise the first type. An empty
        // list leaves the selection null, which Confirm then reports.
        typeComboBox.SelectedItem = types.FirstOrDefault(a => a.Name() == kindKey) ?? types.FirstOrDefault();
    }

    private void Confirm()
    {
        var option = (KindOption)((ComboBoxItem)comboBoxes[currentGroup].SelectedItem).Tag;
        var choice = new ConversionChoice();
        choice.SetGroup(currentGroup);
        if (currentGroup == ConvertGroup.Surface)
        {
            choice.SetSurface(option.GetSurfaceKind()!.Value);
            choice.SetElementType(typeComboBox.SelectedItem as SymbolReference);
            // Without a type, no result is stored and the dialog stays open, so the user can pick
            // another surface kind or cancel.
            if (choice.GetElementType() is null)
            {
                _ = MessageBox.Show(this, "The project has no type of this kind.", Title);
                return;
            }
        }
        else
        {
            // Non-surface groups record only the MEP kind. Surface and element type keep their
            // defaults.
            choice.SetKind(option.GetMepKind()!.Value);
        }

        SetResult(choice);
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Returns the most frequent string, or null for an empty sequence. Ties keep the group met
    /// first because OrderByDescending is stable. For example, [a, b, a] gives a.
    /// </summary>
    private static string? MostCommon(IEnumerable<string> values) =>
        values.GroupBy(a => a).OrderByDescending(a => a.Count()).Select(a => a.Key).FirstOrDefault();

    private void OnSurfaceSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshTypes();

    private void OnConvertClick(object sender, RoutedEventArgs e) => Confirm();

    /// <summary>
    /// One combo entry: a display name with an optional MEP kind, an optional surface kind and a
    /// flag for entries that are shown but cannot be picked.
    /// </summary>
    private sealed class KindOption
    {
        private readonly string name;
        private readonly MepKind? mepKind;
        private readonly SurfaceKind? surfaceKind;
        private readonly bool isFallback;

        public KindOption(string name, MepKind? mepKind, SurfaceKind? surfaceKind, bool isFallback = false)
        {
            this.name = name;
            this.mepKind = mepKind;
            this.surfaceKind = surfaceKind;
            this.isFallback = isFallback;
        }

        public string GetName() => name;

        public MepKind? GetMepKind() => mepKind;

        public SurfaceKind? GetSurfaceKind() => surfaceKind;

        public bool IsFallback() => isFallback;
    }
}
