using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Framing;
using BuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;

namespace Accounts;

/// <summary>Pairs of categories for the batch join dialog.</summary>
internal sealed class BatchJoinWindow : Window
{
    private readonly List<CategoryItem> items;
    private readonly RadioButton activeViewOption;
    private readonly RadioButton wholeProjectOption;
    private JoinHelper.JoinAction operation;
    private readonly StackPanel rowsHost = new();
    private readonly List<KeyValuePair<BuiltInCategory, BuiltInCategory>> pairs = new();
    private static readonly Brush hintBrush = new SolidColorBrush(Color.FromRgb(96, 107, 120));

    public JoinHelper.JoinAction GetOperation() => operation;

    private void SetOperation(JoinHelper.JoinAction value) => operation = value;

    public List<KeyValuePair<BuiltInCategory, BuiltInCategory>> GetResultPairs() => pairs;

    public bool IsWholeProjectChecked() => wholeProjectOption.IsChecked.GetValueOrDefault();

    public BatchJoinWindow(List<CategoryItem> items, IEnumerable<KeyValuePair<BuiltInCategory, BuiltInCategory>> initial, string viewName, bool hasView)
    {
        this.items = items;
        DialogHelpers.ConfigureDialogWindow(this, "TormeTia - Batch Join", 560);

        var body = new StackPanel { Margin = new Thickness(14) };
        body.Children.Add(new TextBlock
        {
            Text = "Each row joins every element of the left category with every element of the right one that it touches. The left one cuts the right one.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });

        var header = Row(
            new TextBlock { Text = "Cuts (left)", FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "Is cut (right)", FontWeight = FontWeights.SemiBold },
            null);
        body.Children.Add(header);

        var scroll = new ScrollViewer { Content = rowsHost, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(scroll);

        foreach (var p in initial) AddRow(p.Key, p.Value);
        // Guarantees at least one editable row when no initial pairs are supplied.
        if (rowsHost.Children.Count == 0) AddRow(null, null);

        var add = new Button
        {
            Content = "+ Add pair", HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 0, 0)
        };
        add.Click += (_, _) => AddRow(null, null);
        body.Children.Add(add);

        // Without a view the active-view option is disabled and whole project is preselected, so
        // IsWholeProjectChecked is true in that case.
        activeViewOption = new RadioButton { Content = hasView ? $"Active view: {viewName}" : "Active view (open a plan, section or 3D view)", IsChecked = hasView, IsEnabled = hasView, Margin = new Thickness(0, 12, 0, 4) };
        // Both options share the default radio group of their parent panel, which makes them
        // mutually exclusive.
        wholeProjectOption = new RadioButton { Content = "Whole project", IsChecked = !hasView };
        body.Children.Add(activeViewOption);
        body.Children.Add(wholeProjectOption);
        body.Children.Add(new TextBlock
        {
            Text = "Unjoin and Switch Join Order act on the pairs already joined. Each button is one Undo; Revit's 'do not intersect' warnings are dismissed.",
            TextWrapping = TextWrapping.Wrap, Foreground = hintBrush, Margin = new Thickness(0, 10, 0, 0)
        });

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // Only Join is the default button, so Enter performs a join.
        buttons.Children.Add(ActionButton("Join", JoinHelper.JoinAction.Join, true));
        buttons.Children.Add(ActionButton("Unjoin", JoinHelper.JoinAction.Unjoin, false));
        buttons.Children.Add(ActionButton("Switch Join Order", JoinHelper.JoinAction.SwitchOrder, false));
        buttons.Children.Add(new Button { Content = "Close", IsCancel = true, MinWidth = 80, Padding = new Thickness(8, 3, 8, 3) });
        body.Children.Add(buttons);
        Content = body;
    }

    private Button ActionButton(string label, JoinHelper.JoinAction action, bool isDefault)
    {
        var button = new Button
        {
            Content = label, IsDefault = isDefault, MinWidth = 90,
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0)
        };
        button.Click += (_, _) =>
        {
            // Rebuilt from scratch on every click, so pairs from an earlier rejected attempt never
            // carry over; rows with either side blank are skipped, and duplicate rows are kept as
            // given.
            GetResultPairs().Clear();
            foreach (var grid in rowsHost.Children.OfType<Grid>())
            {
                // Relies on Row adding the left box at index 0 and the right box at index 1;
                // reordering the children in Row would swap cutter and cut.
                var left = (grid.Children[0] as ComboBox)?.SelectedItem as CategoryItem;
                var right = (grid.Children[1] as ComboBox)?.SelectedItem as CategoryItem;
                if (left != null && right != null) GetResultPairs().Add(new(left.GetCategory(), right.GetCategory()));
            }
            // With no complete row the dialog stays open and the operation is left unchanged, so
            // callers read pairs and operation only after a true DialogResult.
            if (GetResultPairs().Count == 0)
            {
                MessageBox.Show(this, "Choose a category on both sides of at least one row.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Set before DialogResult, because assigning DialogResult closes the dialog and the
            // caller then reads the operation.
            SetOperation(action);
            DialogResult = true;
        };
        return button;
    }

    private void AddRow(BuiltInCategory? left, BuiltInCategory? right)
    {
        ComboBox MakeBox(BuiltInCategory? value) => new ComboBox
        {
            ItemsSource = items,
            Margin = new Thickness(0, 2, 6, 2),
            SelectedItem = value.HasValue ? items.FirstOrDefault(i => i.GetCategory() == value.Value) : null
        };
        var c1 = MakeBox(left);
        var c2 = MakeBox(right);
        var remove = new Button { Content = "✕", Width = 26, ToolTip = "Remove this row" };
        var row = Row((UIElement)c1, c2, remove);
        // Captures the row itself, so removal works however rows are reordered or removed earlier.
        remove.Click += (_, _) => rowsHost.Children.Remove(row);
        rowsHost.Children.Add(row);
    }

    /// <summary>
    /// Third column is fixed at 30 for the remove button; the header passes null there so its
    /// columns stay aligned with the rows.
    /// </summary>
    private static Grid Row(UIElement a, UIElement b, UIElement? c)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        Grid.SetColumn(a, 0); Grid.SetColumn(b, 1); g.Children.Add(a); g.Children.Add(b);
        if (c is not null) { Grid.SetColumn(c, 2); g.Children.Add(c); }
        return g;
    }

    /// <summary>
    /// Display item for the category combo boxes; ToString supplies the shown text, for example a
    /// label followed by "  (12)".
    /// </summary>
    public sealed class CategoryItem
    {
        private readonly BuiltInCategory category;
        private readonly int elementCount;

        public CategoryItem(BuiltInCategory category, int elementCount)
        {
            this.category = category;
            this.elementCount = elementCount;
        }

        public BuiltInCategory GetCategory() => category;

        public int GetElementCount() => elementCount;

        public override string ToString()
        {
            return Autodesk.Revit.DB.LabelUtils.GetLabelFor(GetCategory()) + "  (" + GetElementCount().ToString() + ")";
        }
    }
}
