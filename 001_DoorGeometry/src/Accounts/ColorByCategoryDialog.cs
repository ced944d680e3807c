/*
 * Shows a modal WPF picker that lists the caller's category entries as checkboxes, filters them by
 * search text, kind and in-view count, and returns the ticked ones along with the colour settings.
 * The constructor builds one checkbox per entry and stores it on that entry, so the filter, the
 * counts and the tick buttons all work through the shared entries list afterwards. Every filter
 * control calls ApplyFilter, which sets visibility and then refreshes the count line. Apply runs
 * ConfirmApply, which fills the selected list, and ShowColorDialog returns the dialog only when
 * ShowDialog comes back true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Framing;
using WindowGeometry;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Accounts;

/// <summary>
/// The picker: the model/annotation categories of the view (filters: all,
/// model only, annotation only, only with elements in this view), searchable,
/// with "shown" and "ticked" counts, and the colour to apply.
/// </summary>
internal sealed class ColorByCategoryDialog : Window {
    /// <summary>
    /// Grey used for the intro text, the kind/in-view suffix on each row and the count line.
    /// </summary>
    private static readonly Brush mutedBrush = new SolidColorBrush(Color.FromRgb(96, 107, 120));

    /// <summary>
    /// The caller's list itself. The constructor assigns each entry's tick checkbox, so every later
    /// pass reads the checkbox state from these entries.
    /// </summary>
    private readonly List<ElementEntry> entries;
    private readonly StackPanel listPanel = new StackPanel();
    private readonly TextBox searchBox;
    private readonly ComboBox kindCombo;
    private readonly CheckBox inViewOnlyBox;
    private readonly TextBlock countText;
    private readonly CheckBox eachOwnColourBox = new CheckBox {
        Content = "Each category its own colour (the style below, colours from a palette)",
        Margin = new Thickness(0, 6, 0, 0)
    };

    /// <summary>
    /// Null until ConfirmApply runs. ConfirmApply sets it before its checks, so a refused Apply can
    /// leave an empty or partial list here.
    /// </summary>
    private List<ElementEntry> selected;
    /// <summary>
    /// Loaded into the settings panel and tested for IsDefault when Apply is pressed.
    /// </summary>
    private readonly GraphicOverride colour;

    /// <summary>The ticked categories, as categories: read only after a close.</summary>
    public List<ElementEntry> GetSelectedCategories() => selected;

    private void SetSelectedCategories(List<ElementEntry> value) => selected = value;

    /// <summary>The colour, as the engine takes it.</summary>
    public GraphicOverride GetView() => colour;

    /// <summary>The kind colour: one colour per category.</summary>
    public bool GetEachOwnColour() => eachOwnColourBox.IsChecked.GetValueOrDefault();

    /// <summary>
    /// The list panel is filled after the search row, tick buttons and count text are added, so
    /// every control the handlers use exists before the handlers are attached.
    /// </summary>
    private ColorByCategoryDialog(List<ElementEntry> categoryEntries, GraphicOverride initialColour, bool eachOwnColour, IList<string> paletteNames, string viewName) {
        entries = categoryEntries;
        colour = initialColour;
        DialogHelpers.ConfigureDialogWindow(this, "Color by Category - " + viewName, 700);
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        var root = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
        root.Children.Add(new TextBlock {
            Text = "Visibility/Graphics > Model / Annotation Categories of this view: every category of the project that can be coloured. Reset Colors puts back the categories coloured here (to no override).",
            Foreground = mutedBrush,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal };
        searchRow.Children.Add(searchBox = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Width = 260, HorizontalAlignment = HorizontalAlignment.Left });
        searchRow.Children.Add(kindCombo = new ComboBox {
            ItemsSource = new[] {
                "All categories",
                "Model categories",
                "Annotation categories"
            },
            SelectedIndex = 1,
            Width = 180,
            Height = 26,
            Margin = new Thickness(10, 0, 0, 0)
        });
        searchRow.Children.Add(inViewOnlyBox = new CheckBox { Content = "Only with elements in this view", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        root.Children.Add(DialogHelpers.CreateLabeledRow("Search", searchRow));
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var tickShownButton = new Button { Content = "Tick the shown ones", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
        var untickAllButton = new Button { Content = "Untick all", Padding = new Thickness(8, 2, 8, 2) };
        buttonRow.Children.Add(tickShownButton);
        buttonRow.Children.Add(untickAllButton);
        root.Children.Add(buttonRow);
        root.Children.Add(new ScrollViewer {
            Content = listPanel,
            Height = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 0)
        });
        root.Children.Add(countText = new TextBlock { Foreground = mutedBrush, Margin = new Thickness(0, 4, 0, 0) });
        foreach (ElementEntry entry in categoryEntries) {
            var rowContent = new StackPanel { Orientation = Orientation.Horizontal };
            rowContent.Children.Add(new TextBlock { Text = entry.note, FontWeight = FontWeights.SemiBold });
            // hasRule picks the label: true reads "model", false reads "annotation". A positive
            // index adds the count, for example ", 3 in this view".
            string kind = entry.hasRule ? "   model" : "   annotation";
            string inView = entry.index > 0 ? $", {entry.index} in this view" : "";
            rowContent.Children.Add(new TextBlock { Text = kind + inView, Foreground = mutedBrush });
            // An entry with a label gets an orange warning and a disabled checkbox. The isNew note
            // is shown only when there is no label.
            if (entry.label != null) rowContent.Children.Add(new TextBlock { Text = "   ⚠ " + entry.label, Foreground = Brushes.DarkOrange });
            else if (entry.isNew) rowContent.Children.Add(new TextBlock { Text = "   (has its own override: Reset Colors will clear it)", Foreground = Brushes.DarkOrange });
            // The checkbox is stored on the entry and the entry is put in Tag, so the rest of the
            // dialog reaches each row through entries rather than through listPanel.
            ElementEntry target = entry;
            target.tick = new CheckBox {
                Content = rowContent,
                IsEnabled = entry.label == null,
                Margin = new Thickness(0, 1, 0, 1),
                Tag = entry
            };
            target.tick.Click += this.OnTickClicked;
            listPanel.Children.Add(target.tick);
        }
        searchBox.TextChanged += this.OnSearchChanged;
        kindCombo.SelectionChanged += this.OnKindChanged;
        inViewOnlyBox.Click += this.OnInViewOnlyClicked;
        tickShownButton.Click += this.OnTickShownClicked;
        untickAllButton.Click += this.OnUntickAllClicked;
        eachOwnColourBox.IsChecked = eachOwnColour;
        root.Children.Add(eachOwnColourBox);
        root.Children.Add(DialogHelpers.CreateHeading("Colour"));
        var settingsPanel = new FitSettingsPanel(paletteNames);
        // The panel is given the same object that GetView returns.
        settingsPanel.LoadSettings(this.GetView());
        root.Children.Add(settingsPanel);
        // ConfirmApply is passed in as the check that the Apply button runs.
        root.Children.Add(DialogHelpers.CreateDialogButtons(this, "Apply", this.ConfirmApply));
        // Capping the height at 92% of the work area lets tall content scroll inside the window
        // instead of running off the screen.
        var scroller = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height * 0.92 };
        Content = scroller;
        // Run once before showing, so the default "Model categories" choice (index 1) already
        // hides annotation rows when the dialog opens.
        this.ApplyFilter();
        Loaded += this.OnLoaded;
    }

    /// <summary>Shows the dialog owned by the given window handle; null when it is cancelled.</summary>
    public static ColorByCategoryDialog ShowColorDialog(nint owner, List<ElementEntry> categoryEntries, GraphicOverride initialColour, bool eachOwnColour, IList<string> paletteNames, string viewName) {
        var dialog = new ColorByCategoryDialog(categoryEntries, initialColour, eachOwnColour, paletteNames, viewName);
        // Sets a native window handle as the owner, which is how a WPF window gets a non-WPF
        // parent.
        new WindowInteropHelper(dialog).Owner = owner;
        // ShowDialog returns a nullable bool, so a closed window (null) or false both give null
        // here.
        return dialog.ShowDialog() == true ? dialog : null;
    }

    /// <summary>
    /// Search text is trimmed and matched as a case-insensitive substring of the note. An empty
    /// search matches every entry.
    /// </summary>
    private void ApplyFilter() {
        string search = searchBox.Text.Trim();
        int kindIndex = kindCombo.SelectedIndex;
        foreach (ElementEntry entry in entries) {
            // The kind test reads as (kindIndex == 1) == hasRule. Index 0 passes every entry,
            // index 1 keeps entries where hasRule is true, and index 2 keeps entries where hasRule
            // is false.
            bool matches = (search == "" || entry.note.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    && (kindIndex == 0 || kindIndex == 1 == entry.hasRule)
                    && (!inViewOnlyBox.IsChecked.GetValueOrDefault() || entry.index > 0);
            bool visible = matches;
            // Collapsed rows take no space, so the list closes up around the remaining matches.
            entry.tick.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        this.UpdateCounts();
    }

    /// <summary>
    /// The ticked count includes hidden rows, because filtering never changes IsChecked. For
    /// example, "4 shown, 6 ticked" is possible.
    /// </summary>
    private void UpdateCounts() =>
        countText.Text = $"{entries.Count(e => e.tick.Visibility == Visibility.Visible)} shown, {entries.Count(e => e.tick.IsChecked.GetValueOrDefault())} ticked";

    private bool ConfirmApply() {
        // Entries with a label are left out even if their box is ticked.
        this.SetSelectedCategories(entries.Where(e => e.tick.IsChecked.GetValueOrDefault() && e.label == null).ToList());
        if (this.GetSelectedCategories().Count == 0) {
            MessageBox.Show(this, "Tick at least one category.", Title);
            return false;
        }
        // Refuses Apply when the colour settings are still at their default.
        if (this.GetView().IsDefault) {
            MessageBox.Show(this, "Nothing is ticked in the colour: tick at least one row.", Title);
            return false;
        }
        // isNew marks a category that already has its own override. Answering No keeps the dialog
        // open.
        List<ElementEntry> overridden = this.GetSelectedCategories().Where(e => e.isNew).ToList();
        if (overridden.Count > 0) {
            if (MessageBox.Show(this, $"{(overridden.Count == 1 ? "This category" : "These categories")} already override(s) in this view: {string.Join(", ", overridden.Select(e => e.note))}.\n\nThe new colour replaces it, and Reset Colors will clear it (not put the old one back). Continue?",
                Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return false;
        }
        return true;
    }

    /// <summary>
    /// A click changes only one checkbox, so the counts are refreshed without filtering again.
    /// </summary>
    private void OnTickClicked(object sender, RoutedEventArgs e) => this.UpdateCounts();

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => this.ApplyFilter();

    private void OnKindChanged(object sender, SelectionChangedEventArgs e) => this.ApplyFilter();

    private void OnInViewOnlyClicked(object sender, RoutedEventArgs e) => this.ApplyFilter();

    private void OnTickShownClicked(object sender, RoutedEventArgs e) {
        // Only rows that are visible and enabled are ticked. Ticks on hidden rows are left as they
        // are.
        foreach (ElementEntry entry in entries.Where(x => x.tick.Visibility == Visibility.Visible && x.label == null)) entry.tick.IsChecked = true;
        this.UpdateCounts();
    }

    private void OnUntickAllClicked(object sender, RoutedEventArgs e) {
        // Unlike the tick button, this clears hidden rows too, so nothing outside the current
        // filter stays selected.
        foreach (ElementEntry entry in entries) entry.tick.IsChecked = false;
        this.UpdateCounts();
    }

    /// <summary>Search filter focused: straight to typing.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => System.Windows.Input.Keyboard.Focus(searchBox);
}
