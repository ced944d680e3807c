/*
 * Adds two check-box rows and a note to a caller's panel, starting from a saved FamilyOptions.
 * Every tick, selection or text change calls Refresh. Refresh reloads the category list only when
 * the current family's label changes, then runs ValidateFamily and writes the note from its
 * result. ValidateFamily combines the boxes with the family from the currentFamily callback into a
 * name and an optional category. GetOptions reads the boxes back for saving.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DoorGeometry;
using Framing;

namespace Accounts;

// A "Category" box with a "Family name" box below it and a note under both that says
// which family the choice resolves to, or why it can't be used.
internal sealed class FamilyOptionsPanel
{
    private readonly Func<CategoryDescriptor?> currentFamily;
    private readonly Func<CategoryDescriptor, IList<CategoryOption>> getCategories;
    private readonly Func<string, string?> findExistingCategory;
    private readonly CheckBox categoryCheckBox;
    private readonly CheckBox familyNameCheckBox;
    private readonly ComboBox categoryComboBox;
    private readonly TextBox familyNameTextBox;
    private readonly TextBlock noteText;
    /// <summary>
    /// Category id from the saved options, used to preselect a category when the list loads and as
    /// the fallback in GetOptions.
    /// </summary>
    private readonly string savedCategoryId;
    /// <summary>
    /// Label of the family whose categories are in the combo box. It starts null, so the first
    /// Refresh with Category ticked and a family present loads the list. Unticking does not clear
    /// it, so re-ticking for the same family keeps the loaded list.
    /// </summary>
    private string? loadedFor;

    public FamilyOptionsPanel(Panel panel, FamilyOptions options, Func<CategoryDescriptor?> currentFamily, Func<CategoryDescriptor, IList<CategoryOption>> getCategories, Func<string, string?> findExistingCategory)
    {
        CheckBox categoryBox = new CheckBox { Content = "Category", VerticalAlignment = VerticalAlignment.Center };
        categoryCheckBox = categoryBox;
        CheckBox familyNameBox = new CheckBox { Content = "Family name", VerticalAlignment = VerticalAlignment.Center };

        familyNameCheckBox = familyNameBox;
        ComboBox comboBox = new ComboBox { Margin = new Thickness(0.0, 2.0, 0.0, 2.0) };
        categoryComboBox = comboBox;
        familyNameTextBox = new TextBox { Margin = new Thickness(0.0, 2.0, 0.0, 2.0) };
        // The 150-unit left margin matches the first column in CreateRow, so the note lines up
        // under the combo box and text box.
        noteText = new TextBlock
        {
            Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(150.0, 2.0, 0.0, 2.0)
        };
        
        this.currentFamily = currentFamily;
        
        this.getCategories = getCategories;
        this.findExistingCategory = findExistingCategory;
        savedCategoryId = options.CategoryId;
        categoryCheckBox.IsChecked = options.CategoryEnabled;
        familyNameCheckBox.IsChecked = options.FamilyEnabled;
        familyNameTextBox.Text = options.FamilyName;
        panel.Children.Add(CreateRow(categoryCheckBox, categoryComboBox));
        panel.Children.Add(CreateRow(familyNameCheckBox, familyNameTextBox));
        panel.Children.Add(noteText);
        // The handlers are attached only after the initial values are set, so setting IsChecked
        // above raises no Refresh on a half-built panel; the single explicit Refresh below covers
        // the start.
        categoryCheckBox.Checked += OnCategoryChecked;
        categoryCheckBox.Unchecked += OnCategoryUnchecked;
        familyNameCheckBox.Checked += OnFamilyNameChecked;
        familyNameCheckBox.Unchecked += OnFamilyNameUnchecked;
        categoryComboBox.SelectionChanged += OnCategorySelectionChanged;
        familyNameTextBox.TextChanged += OnFamilyNameTextChanged;
        Refresh();
    }

    public void Refresh()
    {
        // IsChecked is nullable; an indeterminate box counts as off.
        categoryComboBox.IsEnabled = categoryCheckBox.IsChecked ?? false;
        familyNameTextBox.IsEnabled = familyNameCheckBox.IsChecked ?? false;
        CategoryDescriptor? family = currentFamily();
        if (categoryCheckBox.IsChecked == true && family != null && loadedFor != family.GetLabel())
        {
            // Keep the selected category when it's still on the list, failing that the
            // saved one, failing that the first.
            CategoryOption? selected = categoryComboBox.SelectedItem as CategoryOption;
            IList<CategoryOption> list = getCategories(family);
            // loadedFor is set before ItemsSource, so a SelectionChanged raised by the next lines
            // re-enters Refresh without reloading again.
            loadedFor = family.GetLabel();
            categoryComboBox.ItemsSource = list;
            // If the new list lacks the old selection but holds the saved id, the saved category
            // is picked; if it holds neither, the first entry is. An empty list leaves nothing
            // selected, and ValidateFamily then reports "Choose a category".
            categoryComboBox.SelectedItem = list.FirstOrDefault((CategoryOption b) => selected != null && b.Category == selected.Category)
                               ?? list.FirstOrDefault(IsSavedCategory)
                               ?? list.FirstOrDefault();
        }

        CategoryDescriptor? descriptor = ValidateFamily(family, out string? message);
        // A validation message replaces any family note and is shown in orange.
        if (message != null)
        {
            noteText.Text = message;
            noteText.Foreground = Brushes.DarkOrange;
            noteText.Visibility = Visibility.Visible;
            return;
        }

        noteText.Foreground = Brushes.DimGray;
        // No family, or a choice that IsDefault reports as default, leaves the note hidden.
        if (descriptor == null || descriptor.IsDefault())
        {
            noteText.Text = "";
            noteText.Visibility = Visibility.Collapsed;
            return;
        }

        noteText.Visibility = Visibility.Visible;
        string? existing = findExistingCategory(descriptor.GetName());
        if (existing == null)
        {
            // No family of that name is found, so a new one is described; the filter appears in
            // brackets only when a category was chosen.
            noteText.Text = $"New family '{descriptor.GetName()}'{(descriptor.GetCategory().HasValue ? " (" + descriptor.GetFilter() + ")" : "")}, made from '{descriptor.GetDefaultName()}'.";
        }
        else if (descriptor.GetCategory().HasValue && existing != descriptor.GetFilter())
        {
            // A family of that name exists under a different category than the one chosen; it is
            // used unchanged, so this warning is shown in orange.
            noteText.Text = $"'{descriptor.GetName()}' is already in the project as {existing}: used as it is (not {descriptor.GetFilter()}).";
            noteText.Foreground = Brushes.DarkOrange;
        }
        else
        {
            // A family of that name exists and either no category was chosen or it matches.
            noteText.Text = $"'{descriptor.GetName()}' is already in the project ({existing}): used as it is.";
        }
    }

    // The family the boxes resolve to, named and categorized as chosen. Null when `family`
    // is null or the choice can't be used; `message` then receives the note to show.
    public CategoryDescriptor? ValidateFamily(CategoryDescriptor? family, out string? message)
    {
        message = null;
        if (family == null) return null;
        // The combo box selection counts only while Category is ticked.
        CategoryOption? option = categoryCheckBox.IsChecked == true ? categoryComboBox.SelectedItem as CategoryOption : null;
        if (categoryCheckBox.IsChecked == true && option == null)
        {
            message = "Choose a category, or untick Category.";
            return null;
        }

        // With the name box ticked, its trimmed text is used. Otherwise a chosen category is
        // appended to the default name, e.g. "Door" with option "Panel" gives "Door - Panel".
        string name = familyNameCheckBox.IsChecked == true ? familyNameTextBox.Text.Trim() : option != null ? family.GetDefaultName() + " - " + option.Name : family.GetDefaultName();
        if (!FamilyLoader.IsValidFileName(name))
        {
            message = "Type a family name without \\ / : * ? \" < > | { } [ ] ; ` ~.";
            return null;
        }

        // With no category and the default name, the family is returned unchanged; otherwise
        // WithOverrides applies the name and category.
        return option == null && name == family.GetDefaultName() ? family : family.WithOverrides(name, option?.Category, option?.Name);
    }

    // The current state of the boxes. With no category selected, the saved category is kept.
    public FamilyOptions GetOptions()
    {
        FamilyOptions options = new FamilyOptions();
        options.CategoryEnabled = categoryCheckBox.IsChecked ?? false;
        // The selection is read even while Category is unticked, so the last picked category is
        // saved.
        options.CategoryId = (categoryComboBox.SelectedItem as CategoryOption)?.Category.ToString() ?? savedCategoryId;
        options.FamilyEnabled = familyNameCheckBox.IsChecked ?? false;
        // The text is saved trimmed even while the name box is unticked.
        options.FamilyName = familyNameTextBox.Text.Trim();
        return options;
    }

    // One row: a check box with its control beside it.
    private static FrameworkElement CreateRow(CheckBox checkBox, FrameworkElement control)
    {
        Grid grid = new Grid
        {
            Margin = new Thickness(0.0, 2.0, 0.0, 2.0), ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(150.0) }, new ColumnDefinition()
            }
        };
        // The check box stays in column 0, which is the default.
        Grid.SetColumn(control, 1);
        grid.Children.Add(checkBox);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Each of the six handlers only re-runs Refresh, so the note and enabled states follow every
    /// edit.
    /// </summary>
    private void OnCategoryChecked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnCategoryUnchecked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnFamilyNameChecked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnFamilyNameUnchecked(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnCategorySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnFamilyNameTextChanged(object sender, TextChangedEventArgs e)
    {
        Refresh();
    }

    // Whether a category is the saved one.
    private bool IsSavedCategory(CategoryOption option)
    {
        // Compared as ToString text, the same form GetOptions writes to CategoryId.
        return option.Category.ToString() == savedCategoryId;
    }
}
