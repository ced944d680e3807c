/*
 * A modal window for copying view settings from one source view to many target views. The caller
 * uses Show, which returns the closed dialog only when Transfer was accepted; the chosen source,
 * targets and options are then read through SelectedSourceId, CheckedViewIds and BuildCopyOptions.
 * The constructor builds a DockPanel with the source and search area on top, the count, options
 * and buttons at the bottom, and a scrolling list of grouped view checkboxes filling the middle.
 * ApplyFilter recomputes visibility and enabled state whenever the search text, source or template
 * option changes, and UpdateCount keeps the ticked-view tally current.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using WindowGeometry;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Framing;

/// <summary>The dialog: pick the source view, tick the views to copy to, tick what to
/// copy.</summary>
internal sealed class TransferViewDialog : System.Windows.Window
{
    /// <summary>
    /// One selectable view. ToString gives the "Group: Name" text that the source combo box shows
    /// for each item.
    /// </summary>
    internal sealed class ViewItem
    {
        public override string ToString()
        {
            return this.Group + ": " + this.Name;
        }

        public long Id;

        public string Group;

        public string Name;

        /// <summary>
        /// Null means the view has no view template; otherwise it is the name shown next to the
        /// view and used to disable that view's checkbox.
        /// </summary>
        public string TemplateName;
    }

    private readonly ComboBox sourceCombo;

    private readonly TextBox searchBox;

    private readonly StackPanel viewPanel;

    private readonly List<CheckBox> viewCheckBoxes;

    private readonly CheckBox categoriesCheck;

    private readonly CheckBox filtersCheck;

    private readonly CheckBox linksCheck;

    private readonly CheckBox displayCheck;

    private readonly CheckBox removeTemplatesCheck;

    private readonly TextBlock countText;

    /// <summary>
    /// Returns 0 when nothing is selected, for example when the dialog was built from an empty view
    /// list.
    /// </summary>
    public long SelectedSourceId()
    {
        return (this.sourceCombo.SelectedItem as ViewItem)?.Id ?? 0L;
    }

    /// <summary>
    /// Counts only boxes that are both ticked and enabled, so a ticked view that was later disabled
    /// by clearing the template option is left out. Visibility is not tested, so ticked views
    /// hidden by the search still count.
    /// </summary>
    public List<long> CheckedViewIds()
    {
        return viewCheckBoxes.Where(IsCheckedAndEnabled).Select(GetTagViewId).ToList();
    }

    /// <summary>
    /// A null IsChecked reads as false. The four copy options start ticked, while template removal
    /// starts unticked.
    /// </summary>
    public ViewCopier.CopyOptions BuildCopyOptions()
    {
        return new ViewCopier.CopyOptions
        {
            CopyCategories = (categoriesCheck.IsChecked ?? false),
            CopyFilters = (filtersCheck.IsChecked ?? false),
            CopyLinksAndWorksets = (linksCheck.IsChecked ?? false),
            CopyDisplayOptions = (displayCheck.IsChecked ?? false),
            RemoveViewTemplates = (removeTemplatesCheck.IsChecked ?? false)
        };
    }

    /// <summary>
    /// Private, so the dialog is created only through Show, which also sets the native owner
    /// window.
    /// </summary>
    private TransferViewDialog(List<ViewItem> views, long sourceId)
    {
        sourceCombo = new ComboBox
        {
            Height = 28.0,
            IsEditable = false
        };
        searchBox = new TextBox
        {
            Height = 26.0,
            Margin = new System.Windows.Thickness(0.0, 4.0, 0.0, 6.0),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        viewPanel = new StackPanel();
        viewCheckBoxes = new List<CheckBox>();
        categoriesCheck = OptionCheckBox("Visibility/Graphics of the categories (model, annotation, imports, point clouds)");
        filtersCheck = OptionCheckBox("Filters (same filters, order, overrides, on/off)");
        linksCheck = OptionCheckBox("Revit links and worksets");
        displayCheck = OptionCheckBox("Display: detail level, scale, visual style, discipline, graphic display options");
        removeTemplatesCheck = new CheckBox
        {
            Content = "Remove the target views' view templates (else those views are skipped)",
            Margin = new System.Windows.Thickness(0.0, 8.0, 0.0, 0.0)
        };
        countText = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.DimGray,
            Margin = new System.Windows.Thickness(0.0, 4.0, 0.0, 0.0)
        };
        base.Title = "TransferView";
        base.Width = 620.0;
        base.Height = 720.0;
        base.MinWidth = 520.0;
        base.MinHeight = 520.0;
        base.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
        base.ShowInTaskbar = false;
        base.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        base.FontSize = 13.0;
        base.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var dockPanel = new System.Windows.Controls.DockPanel
        {
            Margin = new System.Windows.Thickness(16.0, 12.0, 16.0, 14.0)
        };
        var stackPanel = new StackPanel();
        stackPanel.Children.Add(Heading("1  Copy from"));
        foreach (ViewItem item in views)
        {
            sourceCombo.Items.Add(item);
        }
        // Preselects the view matching sourceId, or falls back to the first view when there is no
        // match. With an empty list, nothing is selected.
        sourceCombo.SelectedItem = views.FirstOrDefault((ViewItem view) => view.Id == sourceId) ?? views.FirstOrDefault();
        stackPanel.Children.Add(sourceCombo);
        stackPanel.Children.Add(Heading("2  To these views"));
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Search",
            Foreground = System.Windows.Media.Brushes.DimGray
        });
        stackPanel.Children.Add(searchBox);
        DockPanel.SetDock(stackPanel, System.Windows.Controls.Dock.Top);
        dockPanel.Children.Add(stackPanel);
        StackPanel bottomPanel = new StackPanel();
        bottomPanel.Children.Add(countText);
        bottomPanel.Children.Add(Heading("3  What to copy"));
        // The order of this array is the order in which the copy options appear in the panel.
        CheckBox[] copyChecks = new CheckBox[4] { categoriesCheck, filtersCheck, linksCheck, displayCheck };
        foreach (CheckBox check in copyChecks)
        {
            bottomPanel.Children.Add(check);
        }
        bottomPanel.Children.Add(removeTemplatesCheck);
        bottomPanel.Children.Add(new TextBlock
        {
            Text = "Between different kinds of views only what both have is copied (a plan's view range never goes into a section). View range, phase, underlay and crop stay as they are. One Undo.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.DimGray,
            Margin = new System.Windows.Thickness(0.0, 8.0, 0.0, 0.0)
        });
        StackPanel buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0.0, 12.0, 0.0, 0.0)
        };
        Button button = new Button
        {
            Content = "Transfer",
            IsDefault = true,
            Padding = new System.Windows.Thickness(18.0, 5.0, 18.0, 5.0),
            Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 0.0),
            FontWeight = System.Windows.FontWeights.SemiBold
        };
        // The dialog stays open until at least one enabled view is ticked. Setting DialogResult to
        // true is what closes the modal window and makes Show return it.
        button.Click += delegate
        {
            if (CheckedViewIds().Count == 0)
            {
                MessageBox.Show(this, "Tick at least one view to copy to.", base.Title);
            }
            else
            {
                base.DialogResult = true;
            }
        };
        buttonRow.Children.Add(button);
        buttonRow.Children.Add(new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Padding = new System.Windows.Thickness(14.0, 5.0, 14.0, 5.0)
        });
        bottomPanel.Children.Add(buttonRow);
        DockPanel.SetDock(bottomPanel, System.Windows.Controls.Dock.Bottom);
        dockPanel.Children.Add(bottomPanel);
        // GroupBy keeps groups in the order each group key first appears in views, and members in
        // list order, so the checkbox list follows the caller's ordering.
        var groups = from ViewItem view in views
                     group view by view.Group;
        foreach (IGrouping<string, ViewItem> group in groups)
        {
            List<CheckBox> members = new List<CheckBox>();
            CheckBox checkBox = new CheckBox
            {
                Content = group.Key,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0.0, 8.0, 0.0, 2.0)
            };
            viewPanel.Children.Add(checkBox);
            foreach (ViewItem viewItem in group)
            {
                CheckBox viewCheck = new CheckBox
                {
                    Content = viewItem.Name + ((viewItem.TemplateName != null) ? ("   (template: " + viewItem.TemplateName + ")") : ""),
                    Tag = viewItem,
                    Margin = new System.Windows.Thickness(20.0, 1.0, 0.0, 1.0)
                };
                viewCheck.Checked += delegate
                {
                    UpdateCount();
                };
                viewCheck.Unchecked += delegate
                {
                    UpdateCount();
                };
                members.Add(viewCheck);
                viewCheckBoxes.Add(viewCheck);
                viewPanel.Children.Add(viewCheck);
            }
            // Ticking a group header ticks only members that are currently visible and enabled,
            // which respects the search and template rules. Unticking it clears every member,
            // including hidden ones. The header is never updated when single members change.
            checkBox.Checked += delegate
            {
                members.Where(IsVisibleAndEnabled).ToList().ForEach(CheckItem);
            };
            checkBox.Unchecked += delegate
            {
                members.ForEach(UncheckBox);
            };
            // A List<CheckBox> in Tag marks this box as a group header. View boxes carry a
            // ViewItem instead, and IsGroupCheckBox and ApplyFilter depend on this difference.
            checkBox.Tag = members;
        }
        // Added last so that the DockPanel's last child fills the space left between the top and
        // bottom panels.
        dockPanel.Children.Add(new Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(210, 214, 220)),
            BorderThickness = new System.Windows.Thickness(1.0),
            CornerRadius = new System.Windows.CornerRadius(4.0),
            Child = new ScrollViewer
            {
                Content = viewPanel,
                Padding = new System.Windows.Thickness(8.0, 0.0, 8.0, 8.0),
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            }
        });
        // These handlers are attached only after every control exists, because ApplyFilter touches
        // the checkboxes and the count text.
        searchBox.TextChanged += delegate
        {
            ApplyFilter();
        };
        sourceCombo.SelectionChanged += delegate
        {
            ApplyFilter();
        };
        removeTemplatesCheck.Checked += delegate
        {
            ApplyFilter();
        };
        removeTemplatesCheck.Unchecked += delegate
        {
            ApplyFilter();
        };
        base.Content = dockPanel;
        // Runs once before display, so the source view starts hidden and templated views start
        // disabled.
        ApplyFilter();
    }

    /// <summary>
    /// Makes one pass over the view boxes to set their visibility and enabled state, then a second
    /// pass over the group headers, which depends on the first pass's results.
    /// </summary>
    private void ApplyFilter()
    {
        string query = (searchBox.Text ?? "").Trim();
        foreach (CheckBox item in viewCheckBoxes)
        {
            ViewItem view = (ViewItem)item.Tag;
            // The match is a case-insensitive substring of group and name joined by a space. For
            // Group "Floor Plan" and Name "Level 1", the query "plan lev" matches. An empty or
            // blank query matches everything.
            bool matches = query.Length == 0 || (view.Group + " " + view.Name).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0;
            // The current source view is always collapsed, so it cannot be picked as its own
            // target.
            item.Visibility = ((matches && view.Id != SelectedSourceId()) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            // A view with a template can be chosen only while template removal is ticked.
            // Disabling a box does not untick it; CheckedViewIds simply ignores it.
            item.IsEnabled = view.TemplateName == null || removeTemplatesCheck.IsChecked == true;
            item.Opacity = (item.IsEnabled ? 1.0 : 0.5);
        }
        foreach (CheckBox groupCheck in viewPanel.Children.OfType<CheckBox>().Where(IsGroupCheckBox))
        {
            // A group header is hidden once none of its members are visible.
            groupCheck.Visibility = (((List<CheckBox>)groupCheck.Tag).Any(IsShown) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }
        // Enabled state can change here without raising any Checked event, so the count has to be
        // refreshed explicitly.
        UpdateCount();
    }

    private void UpdateCount()
    {
        countText.Text = this.CheckedViewIds().Count + " view(s) ticked";
    }

    private static TextBlock Heading(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 14.0,
            Margin = new System.Windows.Thickness(0.0, 10.0, 0.0, 4.0)
        };
    }

    private static CheckBox OptionCheckBox(string text)
    {
        return new CheckBox
        {
            Content = text,
            IsChecked = true,
            Margin = new System.Windows.Thickness(0.0, 3.0, 0.0, 0.0)
        };
    }

    /// <summary>
    /// The owner is a native window handle set through WindowInteropHelper, so CenterOwner and
    /// modality apply to that window. The method returns null on Cancel or close; otherwise the
    /// caller reads its choices from the closed dialog.
    /// </summary>
    public static TransferViewDialog Show(nint owner, List<ViewItem> views, long sourceId)
    {
        TransferViewDialog dialog = new TransferViewDialog(views, sourceId);
        new System.Windows.Interop.WindowInteropHelper(dialog).Owner = owner;
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return null;
        }
        return dialog;
    }

    /// <summary>
    /// A null (indeterminate) state counts as unticked.
    /// </summary>
    private static bool IsCheckedAndEnabled(CheckBox box)
    {
        if (box.IsChecked.GetValueOrDefault())
        {
            return box.IsEnabled;
        }
        return false;
    }

    private static long GetTagViewId(CheckBox box)
    {
        return ((ViewItem)box.Tag).Id;
    }

    private static bool IsVisibleAndEnabled(CheckBox box)
    {
        return box.Visibility == System.Windows.Visibility.Visible && box.IsEnabled;
    }

    private static void CheckItem(CheckBox box)
    {
        box.IsChecked = true;
    }

    private static void UncheckBox(CheckBox box)
    {
        box.IsChecked = false;
    }

    /// <summary>
    /// Relies on the Tag convention set when the groups are built: headers hold their member list,
    /// and view boxes hold a ViewItem.
    /// </summary>
    private static bool IsGroupCheckBox(CheckBox box)
    {
        return box.Tag is List<CheckBox>;
    }

    private static bool IsShown(CheckBox box)
    {
        return box.Visibility == System.Windows.Visibility.Visible;
    }
}
