/*
 * Builds and runs a modal WPF dialog where the user picks one of two proposed filter sets (one
 * group per family, or per family and type), renames each group, sets its colour, and has the
 * names checked before the caller creates view filters. The caller supplies ProposeSet, which
 * produces the groups for either mode, and CanHide, which sorts a sanitized filter name into new,
 * made by this dialog before, or one of the user's own. Colours and typed names are kept in
 * dictionaries keyed by each group's Description, so a mode switch rebuilds the list but carries
 * edits over to groups with the same Description. Edits end in RefreshFilterList,
 * RefreshChipsFromCustomColors or RefreshColorEditor, which keep the rows, chips and colour panel
 * in step. Show returns the dialog only when it closes with a true result, and the caller then
 * reads GetPendingGroups, GetFamilyAndType and GetPrefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Framing;
using WindowGeometry;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;

namespace Accounts
{
    /// <summary>
    /// "Color by Filter" dialog: review/edit the proposed filters and their colours.
    /// Owns the dialog-local working state (the filter list, its family/type toggle and the per-group
    /// custom colours).
    /// </summary>
    internal sealed class ColorByFilterDialog : Window
    {
        /// <summary>The filter set picked in "2. Filters" (the working copy, possibly edited). Never null after a successful Apply.</summary>
        public List<OverrideEntry> GetPendingGroups
        {
            get;
            // Only assigned at the end of the parameterless ApplyFilters, so it stays null until
            // validation passes; it then holds the whole FilterSet, including groups with a Label
            // that the checks skipped.
            private set
            {
                field = value;
            }
        }

        /// <summary>
        /// Produces the proposed groups: the argument is true for one group per family and type,
        /// false for one per family.
        /// </summary>
        private readonly System.Func<bool, List<OverrideEntry>> ProposeSet;
        /// <summary>
        /// Sorts a sanitized filter name: false means one of the user's own filters and blocks
        /// Apply, true means a filter made before and asks for confirmation, null passes silently.
        /// </summary>
        private readonly System.Func<string, bool?> CanHide;

        /// <summary>Working copies of the filters.</summary>
        List<OverrideEntry> FilterSet;
        /// <summary>
        /// True when the family-plus-type set is active; set on every toggle click and once from
        /// the constructor.
        /// </summary>
        public bool GetFamilyAndType { get; private set; }
        /// <summary>
        /// Read live from the textbox, so the caller gets the prefix as it was when the dialog
        /// closed.
        /// </summary>
        public string GetPrefix => Prefix_TB.Text;
        /// <summary>
        /// Template for palette colours: a group without a saved colour gets DefaultColor.WithColor
        /// of the palette entry at its row index.
        /// </summary>
        readonly GraphicOverride DefaultColor;
        /// <summary>
        /// Maps group Description to its colour; the value is the same object as the group's
        /// Overrides, so in-place layer edits from a chip survive a mode switch.
        /// </summary>
        readonly Dictionary<string, GraphicOverride> CustomColors;
        /// <summary>
        /// Maps group Description to the name typed in its row; reapplied after each mode switch
        /// and cleared by the names-back button.
        /// </summary>
        readonly Dictionary<string, string> NameOverrides;
        /// <summary>
        /// Mode toggles; ApplyFilters(bool) keeps exactly one of them checked.
        /// </summary>
        readonly ToggleButton TogFamily,
            TogFamilyType;
        /// <summary>
        /// Hint lines with each mode's filter count, placed inside the toggles by VisibleCheck.
        /// </summary>
        readonly TextBlock HintFamily,
            HintFamilyType;
        readonly TextBox Prefix_TB;
        /// <summary>
        /// Each item is a row Grid whose Tag is its OverrideEntry, read back by SelectedFilter and
        /// RefreshChipsFromCustomColors.
        /// </summary>
        readonly ListBox Filters_LB;
        /// <summary>
        /// Colour editor for the selected group, loaded from its Overrides by RefreshColorEditor.
        /// </summary>
        readonly FitSettingsPanel ColorPick;
        readonly TextBlock ColorGroupInfo;

        // Layout of each group row: colour button | name | category | family / type | elements
        static readonly Brush Hint = new SolidColorBrush(Color.FromRgb(96, 107, 120));
        static readonly Brush ToggleActive = new SolidColorBrush(Color.FromRgb(30, 136, 229));
        /// <summary>
        /// Widths of the five columns shared by the header and every row so they line up, 710 units
        /// in all; Cols.Length also sets the warning line's column span.
        /// </summary>
        static readonly double[] Cols = { 60, 230, 130, 230, 60 };

        /// <summary>
        /// Creates the controls before anything uses them, lays out the three numbered sections,
        /// wires the handlers and ends by loading the starting filter set.
        /// </summary>
        private ColorByFilterDialog(System.Func<bool, List<OverrideEntry>> ProposeSetForVisibility, System.Func<string, bool?> CanHide, bool HideElements, string Prefix, GraphicOverride DefaultColor, System.Collections.Generic.IList<string> ColorsUsedByAgents, string ViewName)
        {
            CustomColors = new Dictionary<string, GraphicOverride>();
            NameOverrides = new Dictionary<string, string>();
            HintFamily = new TextBlock
            {
                Foreground = Hint,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            HintFamilyType = new TextBlock
            {
                Foreground = Hint,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            Prefix_TB = new TextBox
            {
                Width = 230,
                Height = 26,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Filters_LB = new ListBox
            {
                Height = 210,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            ColorGroupInfo = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            };
            FilterSet = new List<OverrideEntry>();
            this.ProposeSet = ProposeSetForVisibility;
            this.CanHide = CanHide;
            this.DefaultColor = DefaultColor;
            DialogHelpers.ConfigureDialogWindow(this, "Color by Filter - " + ViewName, 780);
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            var root = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
            root.Children.Add(new TextBlock
            {
                Text = "Each group becomes a view filter (Visibility/Graphics > Filters) on this view only, rule Family Name (and Type Name). Elements of the same family added later take the colour too. Reset Colors removes them.",
                Foreground = Hint,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            root.Children.Add(DialogHelpers.CreateHeading("1. One colour per"));

            // Both sets are fetched here only for the counts and examples on the toggles; the
            // working set is fetched again by ApplyFilters at the end.
            List<OverrideEntry> perFamily = ProposeSetForVisibility(false);
            List<OverrideEntry> perType = ProposeSetForVisibility(true);
            HintFamily.Text = string.Format("{0} filter(s): every type of a family the same colour", perFamily.Count);
            HintFamilyType.Text = string.Format("{0} filter(s): each family type its own colour", perType.Count);
            // Each toggle shows the first proposed DisplayName as an example, or "-" when that set
            // is empty.
            TogFamily = VisibleCheck("Family", "e.g. " + ExampleName(perFamily), HintFamily);
            TogFamilyType = VisibleCheck("Family + Type", "e.g. " + ExampleName(perType), HintFamilyType);

            var toggles = new StackPanel { Orientation = Orientation.Horizontal };
            toggles.Children.Add(TogFamily);
            toggles.Children.Add(TogFamilyType);
            root.Children.Add(toggles);

            // Clicking either toggle switches mode and rebuilds the list from a freshly proposed
            // set.
            TogFamily.Click += (s, e) => ApplyFilters(visibility: false);
            TogFamilyType.Click += (s, e) => ApplyFilters(visibility: true);

            root.Children.Add(DialogHelpers.CreateHeading("2. Filters (type the names; click a row to edit its colour below)"));
            var prefixRow = new StackPanel { Orientation = Orientation.Horizontal };
            prefixRow.Children.Add(Prefix_TB);
            prefixRow.Children.Add(new TextBlock
            {
                Text = "   optional, put before every name",
                Foreground = Hint,
                VerticalAlignment = VerticalAlignment.Center
            });
            root.Children.Add(DialogHelpers.CreateLabeledRow("Name prefix", prefixRow));

            // A null prefix becomes empty, so name building and GetPrefix never see null.
            Prefix_TB.Text = Prefix ?? "";

            root.Children.Add(ColorLineToGrid());
            root.Children.Add(Filters_LB);

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0)
            };
            var BtnColor = new Button
            {
                Content = "Same colour style for all",
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var New_Colors = new Button
            {
                Content = "New colours",
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var NamesToReal = new Button
            {
                Content = "Names back to family / type",
                Padding = new Thickness(8, 2, 8, 2)
            };
            buttonRow.Children.Add(BtnColor);
            buttonRow.Children.Add(New_Colors);
            buttonRow.Children.Add(NamesToReal);
            root.Children.Add(buttonRow);

            root.Children.Add(DialogHelpers.CreateHeading("3. Colour"));
            root.Children.Add(ColorGroupInfo);
            ColorPick = new FitSettingsPanel(ColorsUsedByAgents);
            root.Children.Add(ColorPick);
            // The parameterless ApplyFilters is handed over as the Apply action; it validates the
            // names and sets GetPendingGroups.
            root.Children.Add(DialogHelpers.CreateDialogButtons(this, "Apply", ApplyFilters));

            // Scrolls once content is taller than 92% of the work area; a 1040-unit work area caps
            // it at about 957.
            Content = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = SystemParameters.WorkArea.Height * 0.92
            };

            Filters_LB.SelectionChanged += (s, e) => RefreshColorEditor();
            // When the colour panel reports a change, every chip is recoloured from its group's
            // Overrides.
            ColorPick.AddChanged(RefreshChipsFromCustomColors);

            BtnColor.Click += delegate
            {
                // Without a selected row the button does nothing.
                if (SelectedFilter() is OverrideEntry selected)
                {
                    foreach (OverrideEntry group in FilterSet)
                    {
                        // Each group, the selected one included, gets its own Clone, so later
                        // edits to one group leave the others alone; CustomColors keeps it for
                        // mode switches.
                        CustomColors[group.Description] = group.Overrides = selected.Overrides.Clone();
                    }
                    RefreshChipsFromCustomColors();
                    RefreshColorEditor();
                }
            };
            New_Colors.Click += delegate
            {
                // Replaces every colour, saved ones too, with the palette entry for its row index:
                // row 0 gets GetColor(0), row 1 GetColor(1).
                for (int index = 0; index < FilterSet.Count; index++)
                {
                    CustomColors[FilterSet[index].Description] = FilterSet[index].Overrides = this.DefaultColor.WithColor(PaletteColors.GetColor(index));
                }
                RefreshChipsFromCustomColors();
                RefreshColorEditor();
            };
            NamesToReal.Click += delegate
            {
                foreach (OverrideEntry group in FilterSet)
                {
                    // Dropping the override stops a later mode switch from restoring the typed
                    // name; the rebuild then shows DisplayName in every box.
                    NameOverrides.Remove(group.Description);
                    group.Notes = group.DisplayName;
                }
                RefreshFilterList();
            };

            // Runs last because ApplyFilters needs the toggles, list, colour panel and info line
            // created above; HideElements picks the starting mode.
            ApplyFilters(visibility: HideElements);
        }
        public static ColorByFilterDialog Show(nint owner, Func<bool, List<OverrideEntry>> ProposeSetForVisibility, System.Func<string, bool?> CanHide, bool HideElements, string Prefix, GraphicOverride DefaultColor, System.Collections.Generic.IList<string> ColorsUsedByAgents, string ViewName)
        {
            var Win = new ColorByFilterDialog(ProposeSetForVisibility, CanHide, HideElements, Prefix, DefaultColor, ColorsUsedByAgents, ViewName);
            // Sets the native owner handle so the modal dialog belongs to that window.
            new WindowInteropHelper(Win).Owner = owner;
            // Cancel or close gives null rather than the dialog.
            return Win.ShowDialog() == true ? Win : null;
        }

        // --- colours ---------------------------------------------------------------------------------------

        private static string ExampleName(List<OverrideEntry> filterSet)
        {
            // An empty set shows "-", otherwise the first group's DisplayName in quotes.
            return filterSet.Count == 0 ? "-" : "\"" + filterSet[0].DisplayName + "\"";
        }

        /// <summary>
        /// The given HintBlock is placed in the toggle itself, so text set on it later shows there;
        /// clicks are wired by the caller.
        /// </summary>
        private static ToggleButton VisibleCheck(string Title, string Hint, TextBlock HintBlock)
        {

            var toggle = new ToggleButton
            {
                Content = new StackPanel
                {
                    Width = 300,
                    Margin = new Thickness(8, 6, 8, 6),
                    Children =
                    {
                        new TextBlock { Text = Title, FontSize = 15, FontWeight = FontWeights.SemiBold },
                        HintBlock,
                        new TextBlock { Text = Hint, Foreground = ColorByFilterDialog.Hint, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                },
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brushes.White,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };

            return toggle;
        }

        /// <summary>
        /// One column per Cols width, used for the header and for each row.
        /// </summary>
        static Grid ColorLinesToGrid()
        {
            Grid rowGeridt = new Grid();
            foreach (double width in Cols)
            {
                rowGeridt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }
            return rowGeridt;
        }

        /// <summary>Column headers of the grid of filters.</summary>
        private static FrameworkElement ColorLineToGrid()
        {
            var header = ColorLinesToGrid();
            header.Margin = new Thickness(6, 6, 0, 2);
            string[] ColorTitles = new[] { "Colour", "Filter name", "Category", "Family / Type", "Elements" };
            // Titles go in column order, matching the cells AddToGrid places in each row.
            for (var I = 0; I < ColorTitles.Length; I++)
            {
                var text = new TextBlock { Text = ColorTitles[I], FontWeight = FontWeights.SemiBold, Foreground = Hint };
                Grid.SetColumn(text, I);
                header.Children.Add(text);
            }
            return header;
        }

        /// <summary>
        /// Switch between "one filter per family" (everything of a family the same colour) and
        /// "one per family and type" (each family type its own colour).
        /// </summary>
        void ApplyFilters(bool visibility)
        {
            GetFamilyAndType = visibility;
            // Both toggles are set because a ToggleButton flips its own IsChecked before Click;
            // clicking the active one would otherwise leave neither checked.
            TogFamily.IsChecked = !visibility;
            TogFamilyType.IsChecked = visibility;
            // The active toggle gets the blue border, the other light grey, both at the same
            // thickness.
            TogFamily.BorderBrush = visibility ? Brushes.LightGray : ToggleActive;
            TogFamilyType.BorderBrush = visibility ? ToggleActive : Brushes.LightGray;
            TogFamily.BorderThickness = (TogFamilyType.BorderThickness = new Thickness(2.0));
            // Fresh groups from the caller each time; colours and names are restored by
            // Description below.
            FilterSet = ProposeSet(visibility);
            for (var filterNo = 0; filterNo < FilterSet.Count; filterNo++)
            {
                // Keep each group's colour while switching between the two filter sets, if the names match.
                GraphicOverride savedColor;
                // With no saved entry, row 3 gets
                // DefaultColor.WithColor(PaletteColors.GetColor(3)); a saved entry is reused as
                // the same object.
                FilterSet[filterNo].Overrides = CustomColors.TryGetValue(FilterSet[filterNo].Description, out savedColor) ? savedColor : DefaultColor.WithColor(PaletteColors.GetColor(filterNo));
                // Writing back gives every shown group an entry, so a palette colour assigned now
                // stays if the mode is switched and back.
                CustomColors[FilterSet[filterNo].Description] = FilterSet[filterNo].Overrides;
                string Custom_Name;
                // A name typed earlier for this Description replaces the proposed Notes; otherwise
                // the proposed Notes stay.
                if (NameOverrides.TryGetValue(FilterSet[filterNo].Description, out Custom_Name))
                {
                    FilterSet[filterNo].Notes = Custom_Name;
                }
            }
            RefreshFilterList();
        }

        /// <summary>Rebuild the rows, keeping their colours and the name edits.</summary>
        void RefreshFilterList()
        {
            // Old rows are discarded; the new ones read Notes and Overrides from the groups, which
            // hold all edits.
            Filters_LB.Items.Clear();
            foreach (OverrideEntry group in FilterSet)
            {
                // The colour chip, shown before the filter name (click it to pick this group's colour).
                Grid FilterGrid = ColorLinesToGrid();
                FilterGrid.Tag = group;
                FilterGrid.Margin = new Thickness(0, 2, 0, 2);
                var ColorButton = new Button
                {
                    Width = 44,
                    Height = 22,
                    Background = FitSettingsPanel.ToBrush(group.Overrides.PrimaryColor),
                    BorderBrush = Brushes.Gray,
                    ToolTip = "Choose this group's colour",
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                ColorButton.Click += delegate
                {
                    // Writes the picked colour into every layer of this group's Overrides in
                    // place; CustomColors holds the same object, so the change survives a mode
                    // switch.
                    if (FitSettingsPanel.ShowColorDialog(group.Overrides.PrimaryColor, out var RbgColor))
                    {
                        foreach (LayerOverride layer in group.Overrides.Layers)
                        {
                            layer.Color = RbgColor;
                        }
                        RefreshChipsFromCustomColors();
                        RefreshColorEditor();
                    }
                };
                // Disabled for groups with a Label, which are left out of the filters.
                var TB_Name = new TextBox
                {
                    Text = group.Notes,
                    Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsEnabled = group.Label == null
                };
                // Attached after Text is set in the initializer, so building a row records no
                // override; only typing does.
                TB_Name.TextChanged += delegate
                {
                    group.Notes = TB_Name.Text;
                    NameOverrides[group.Description] = TB_Name.Text;
                };
                // Focusing a name box selects its row, which moves the colour editor to that
                // group.
                TB_Name.GotKeyboardFocus += delegate
                {
                    Filters_LB.SelectedItem = FilterGrid;
                };
                AddToGrid(FilterGrid, ColorButton, 0);
                AddToGrid(FilterGrid, TB_Name, 1);
                AddToGrid(FilterGrid, AddTextBlock(group.Comment, Hint), 2);
                var filterInfo = new StackPanel();
                filterInfo.Children.Add(
                    new TextBlock
                    {
                        Text = group.Name,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                // An empty Subtitle means the group covers the whole family.
                filterInfo.Children.Add(
                    new TextBlock
                    {
                        Text = group.Subtitle != "" ? group.Subtitle : "(all its types)",
                        Foreground = Hint,
                        FontSize = 11.5,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                AddToGrid(FilterGrid, filterInfo, 3);
                AddToGrid(FilterGrid, AddTextBlock(group.ElementIds.Count.ToString(), Hint), 4);
                // A group with a Label gets a second row spanning all five columns with the reason
                // it is left out; the five cells stay in row 0.
                if (group.Label != null)
                {
                    FilterGrid.RowDefinitions.Add(new RowDefinition());
                    FilterGrid.RowDefinitions.Add(new RowDefinition());
                    var noteError = new TextBlock
                    {
                        Text = "⚠ " + group.Label + ": left out",
                        Foreground = Brushes.DarkOrange,
                        FontSize = 11.5
                    };
                    Grid.SetRow(noteError, 1);
                    Grid.SetColumnSpan(noteError, Cols.Length);
                    FilterGrid.Children.Add(noteError);
                }
                Filters_LB.Items.Add(FilterGrid);
            }
            // After every rebuild the first row is selected, or none for an empty list.
            Filters_LB.SelectedIndex = Filters_LB.Items.Count > 0 ? 0 : -1;
            RefreshColorEditor();
        }

        private static TextBlock AddTextBlock(string text, Brush foreground)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        private static void AddToGrid(Grid grid, FrameworkElement element, int column)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>Recolour the chips after their colour was changed from outside the list (the custom-colours control).</summary>
        void RefreshChipsFromCustomColors()
        {
            // Recolours in place without rebuilding, so the rows and their text boxes stay as they
            // are; the only Button in a row is its chip.
            foreach (Grid Container in Filters_LB.Items.OfType<Grid>())
            {
                if (Container.Tag is OverrideEntry FastFilter)
                {
                    var ColorButton = Container.Children.OfType<Button>().FirstOrDefault();
                    if (ColorButton != null)
                    {
                        ColorButton.Background = FitSettingsPanel.ToBrush(FastFilter.Overrides.PrimaryColor);
                    }
                }
            }
        }

        private OverrideEntry SelectedFilter()
        {
            // Null when nothing is selected.
            return (Filters_LB.SelectedItem as FrameworkElement)?.Tag as OverrideEntry;
        }

        /// <summary>Point the colour editor at the selected group.</summary>
        private void RefreshColorEditor()
        {
            OverrideEntry selectedFilter = SelectedFilter();
            // Shows "Colour of: <DisplayName> (<Comment>)", or nothing and a disabled panel
            // without a selection.
            ColorGroupInfo.Text = ((selectedFilter == null) ? "" : string.Concat("Colour of: ", selectedFilter.DisplayName, " (", selectedFilter.Comment, ")"));
            ColorPick.IsEnabled = selectedFilter != null;
            if (selectedFilter != null)
            {
                // The panel gets the group's Overrides object itself.
                ColorPick.LoadSettings(selectedFilter.Overrides);
            }
        }

        /// <summary>Check the names; true when the filters can be created, false to stay on the dialog.</summary>
        private bool ApplyFilters()
        {
            // Groups with a Label were left out and are skipped by every check below.
            var filterable = FilterSet.Where(filter => filter.Label == null).ToList();
            if (filterable.Count == 0)
            {
                MessageBox.Show(this, "None of the groups can be coloured by a filter (see the reasons in the list).", Title);
                return false;
            }
            // An IsDefault colour on any filterable group blocks Apply.
            if (filterable.Any(filter => filter.Overrides.IsDefault))
            {
                MessageBox.Show(this, "A group has nothing ticked in its colour: tick at least one row.", Title);
                return false;
            }
            var problems = new List<string>();
            // Ordinal set of sanitized names; each repeat after the first is reported as used
            // twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (OverrideEntry group in filterable)
            {
                // Prefix plus typed name through SanitizeName; prefix "CF " and name "Door" give
                // SanitizeName("CF Door").
                var Name = ViewColorOverrides.SanitizeName(Prefix_TB.Text + group.Notes);
                // Checked on the typed name alone, so a blank name fails even with a prefix and is
                // never added to seen.
                if (string.IsNullOrWhiteSpace(group.Notes))
                {
                    problems.Add(group.DisplayName + ": the name is empty");
                }
                else if (!seen.Add(Name))
                {
                    problems.Add("'" + Name + "' is used twice");
                }
                else
                {
                    // Null and true pass here; only false, one of the user's own filters, is a
                    // problem.
                    var canHide = CanHide(Name);
                    if (canHide != false)
                    {
                        continue;
                    }
                    problems.Add("'" + Name + "' is one of your own filters (it is never changed): type another name");
                }
            }
            if (problems.Count > 0)
            {
                // All problems are shown together in one bulleted message.
                MessageBox.Show(this, "Check the filter names:\n• " + string.Join("\n• ", problems), Title);
                return false;
            }
            // If one of these filters already exists, its rule and colour are just rewritten: say so.
            var existing = filterable.Select(group => ViewColorOverrides.SanitizeName(Prefix_TB.Text + group.Notes))
                .Where(item => CanHide(item).GetValueOrDefault())
                .ToList();
            // Only names CanHide marks true are listed, null counts as new; any answer but Yes
            // keeps the dialog open.
            if (existing.Count > 0 && MessageBox.Show(this, $"{((existing.Count == 1) ? "This filter" : "These filters")} already exist(s), made by Color by Filter before: " + string.Join(", ", existing) + ".\n\nIts rule and colour will be updated (in every view that uses it). Continue?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }
            // Publishes the whole working set, Label groups included, as the result.
            GetPendingGroups = FilterSet;
            return true;
        }
    }
}
