/*
 * Builds a modal WPF dialog for editing a plan view's four range planes, which are kept in a
 * shared PlanViewRangeSettings object. It also shows a SectionView picture bound to those same
 * settings. Combo boxes, offset boxes, presets and the picture all write straight into
 * settings.Ranges and then call Refresh, which reads the ranges back into the controls. Refresh
 * also re-validates the plane order and enables Apply only when it is valid. The refreshing flag
 * blocks the change events that Refresh itself raises. Closing with Apply leaves the edited
 * settings and the checked view ids for the caller to read through GetCheckedIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

/// <summary>The View Range dialog. Modal.
/// Shows the current rule, the picture, the four fields, the presets, and which views it
/// applies to. Apply is disabled while the rule is internally inconsistent; Unlimited is
/// only offered for the top and the view depth.</summary>
internal sealed class ViewRangeWindow : Window
{
    /// <summary>
    /// Shared, mutable model: the controls, the presets and the section picture all edit its Ranges
    /// in place, so nothing here holds a separate copy of the rule.
    /// </summary>
    private readonly PlanViewRangeSettings settings;
    private readonly SectionView section;
    /// <summary>
    /// Indexed 0 to 3 in the same order as settings.Ranges and PlaneNames: top, cut, bottom, view
    /// depth, as the preset parameter names show.
    /// </summary>
    private readonly ComboBox[] planePickers = new ComboBox[4];
    private readonly TextBox[] offsetBoxes = new TextBox[4];
    private readonly TextBlock errorText;
    private readonly ComboBox presetPicker;
    /// <summary>
    /// Each check box carries its ViewEntry in Tag, which GetCheckedIds and the "Only this view"
    /// button read back.
    /// </summary>
    private readonly List<CheckBox> viewChecks;
    private readonly Button applyButton;
    /// <summary>
    /// True while Refresh writes into the controls, so the SelectionChanged events it triggers are
    /// not taken as user edits that would call Refresh again.
    /// </summary>
    private bool refreshing;

    /// <summary>
    /// Reads the state of the boxes at call time, so after the dialog closes it returns the element
    /// ids of the views ticked at that moment; the list may be empty if none were ticked.
    /// </summary>
    public List<long> GetCheckedIds()
    {
        return viewChecks.Where((CheckBox check) => check.IsChecked == true).Select((CheckBox check) => ((PlanViewRangeSettings.ViewEntry)check.Tag).ElementId).ToList();
    }

    /// <summary>
    /// One entry in a plane's level picker: Key is what goes into PlaneRangeSetting.LevelKind
    /// ("current", "above", a level id as text, or "unlimited"), and Label is what the combo box
    /// shows through ToString.
    /// </summary>
    private sealed class LevelChoice
    {
        public string Key;

        public string Label;

        public override string ToString()
        {
            return Label;
        }
    }

    public ViewRangeWindow(PlanViewRangeSettings settings)
    {
        errorText = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            Height = 36.0
        };
        presetPicker = new ComboBox();
        presetPicker.Height = 26.0;
        viewChecks = new List<CheckBox>();
        applyButton = new Button();
        applyButton.Content = "Apply";
        applyButton.MinWidth = 96.0;
        applyButton.Padding = new Thickness(12.0, 5.0, 12.0, 5.0);
        applyButton.FontWeight = FontWeights.SemiBold;
        applyButton.IsDefault = true;
        this.settings = settings;
        // The ceiling-plan suffix and the look-up text below are chosen when IsCeilingPlanView is
        // true.
        base.Title = "View Range · " + settings.ViewName + ((!settings.IsCeilingPlanView) ? "" : " (ceiling plan: looking up)");
        base.Width = 1180.0;
        base.Height = 820.0;
        base.MinWidth = 860.0;
        base.MinHeight = 640.0;
        base.ShowInTaskbar = false;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        base.FontFamily = new FontFamily("Segoe UI");
        base.FontSize = 13.0;
        base.Background = Brushes.White;
        section = new SectionView(settings);
        section.Changed += OnSectionChanged;
        StackPanel optionsPanel = new StackPanel();
        optionsPanel.Margin = new Thickness(12.0, 12.0, 14.0, 12.0);
        optionsPanel.Children.Add(DialogHelpers.CreateHeading("The four planes"));
        TextBlock textBlock = new TextBlock();
        textBlock.Text = ((!settings.IsCeilingPlanView) ? "A plan looks DOWN from the cut plane: what the cut plane crosses is cut, what lies below it (down to the view depth) is seen." : "A ceiling plan looks UP from the cut plane to the top.");
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.Foreground = Brushes.DimGray;
        textBlock.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
        optionsPanel.Children.Add(textBlock);
        for (int i = 0; i < 4; i++)
        {
            // Copies the loop variable so that each lambda below keeps its own row number; the
            // loop variable is shared across iterations, so without the copy every handler would
            // see the final value 4.
            int index = i;
            planePickers[i] = new ComboBox
            {
                Height = 26.0,
                MinWidth = 210.0
            };
            offsetBoxes[i] = new TextBox
            {
                Height = 26.0,
                Width = 90.0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
            };
            // Row 0 (top) and row 3 (view depth) get an extra "Unlimited" entry from LevelChoices;
            // the cut and bottom rows do not.
            foreach (LevelChoice item in LevelChoices(i))
            {
                planePickers[i].Items.Add(item);
            }
            planePickers[i].SelectionChanged += delegate
            {
                this.OnPickerChanged(index);
            };
            offsetBoxes[i].LostFocus += delegate
            {
                this.OnOffsetCommitted(index);
            };
            // Enter commits the offset at once, so the user does not have to move focus away.
            offsetBoxes[i].KeyDown += delegate(object _, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    this.OnOffsetCommitted(index);
                }
            };
            Grid grid = new Grid();
            grid.Margin = new Thickness(0.0, 4.0, 0.0, 4.0);
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(96.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            StackPanel planeLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            planeLabel.VerticalAlignment = VerticalAlignment.Center;
            planeLabel.Children.Add(new Border
            {
                Width = 14.0,
                Height = 4.0,
                Background = new SolidColorBrush(LayerColors[i]),
                Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
            });
            planeLabel.Children.Add(new TextBlock
            {
                Text = PlanViewRangeSettings.PlaneNames[i],
                FontWeight = FontWeights.SemiBold
            });
            Grid.SetColumn(planePickers[i], 1);
            Grid.SetColumn(offsetBoxes[i], 2);
            grid.Children.Add(planeLabel);
            grid.Children.Add(planePickers[i]);
            grid.Children.Add(offsetBoxes[i]);
            optionsPanel.Children.Add(grid);
        }
        optionsPanel.Children.Add(new TextBlock
        {
            Text = "Offsets in " + LengthUnits.UnitDescription() + ". Or drag the coloured lines in the picture (Shift: no 10 mm snap). The picture is a sample storey at your levels' heights: point at an object to see why it is drawn or not.",
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        });
        optionsPanel.Children.Add(errorText);
        optionsPanel.Children.Add(DialogHelpers.CreateHeading("Presets"));
        foreach (string key in Presets().Keys)
        {
            presetPicker.Items.Add(key);
        }
        // Starts with no preset selected, so SelectionChanged fires on the first pick. Picking a
        // different entry later fires it again.
        presetPicker.SelectedIndex = -1;
        presetPicker.SelectionChanged += this.OnPresetSelected;
        optionsPanel.Children.Add(presetPicker);
        optionsPanel.Children.Add(DialogHelpers.CreateHeading("Set it on"));
        StackPanel viewList = new StackPanel();
        foreach (PlanViewRangeSettings.ViewEntry view in settings.Views)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Content = view.LevelName + "  ·  " + view.Name + ((view.TemplateName != null) ? $"   (template '{view.TemplateName}' is changed)" : "");
            checkBox.Tag = view;
            // By default only the view the dialog was opened from is ticked.
            checkBox.IsChecked = view.IsSource;
            checkBox.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
            viewChecks.Add(checkBox);
            viewList.Children.Add(checkBox);
        }
        optionsPanel.Children.Add(new Border
        {
            BorderBrush = Brushes.Gainsboro,
            BorderThickness = new Thickness(1.0),
            Height = 150.0,
            Child = new ScrollViewer
            {
                Content = viewList,
                Padding = new Thickness(6.0)
            }
        });
        StackPanel selectionButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        selectionButtons.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
        Button allButton = new Button();
        allButton.Content = "All";
        allButton.Padding = new Thickness(10.0, 2.0, 10.0, 2.0);
        allButton.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
        Button onlyThisViewButton = new Button();
        onlyThisViewButton.Content = "Only this view";
        onlyThisViewButton.Padding = new Thickness(10.0, 2.0, 10.0, 2.0);
        allButton.Click += this.OnAllClicked;
        onlyThisViewButton.Click += this.OnOnlyThisViewClicked;
        selectionButtons.Children.Add(allButton);
        selectionButtons.Children.Add(onlyThisViewButton);
        optionsPanel.Children.Add(selectionButtons);
        StackPanel dialogButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        dialogButtons.HorizontalAlignment = HorizontalAlignment.Right;
        dialogButtons.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
        Button cancelButton = new Button();
        cancelButton.Content = "Cancel";
        cancelButton.MinWidth = 86.0;
        cancelButton.Padding = new Thickness(12.0, 5.0, 12.0, 5.0);
        cancelButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        // IsCancel closes the dialog with a false result and writes nothing back, though edits
        // already made to settings.Ranges stay in that object.
        cancelButton.IsCancel = true;
        applyButton.Click += this.OnApplyClicked;
        dialogButtons.Children.Add(applyButton);
        dialogButtons.Children.Add(cancelButton);
        optionsPanel.Children.Add(dialogButtons);
        Grid layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(3.0, GridUnitType.Star),
            MinWidth = 520.0
        });
        layout.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        layout.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(2.0, GridUnitType.Star),
            MinWidth = 380.0
        });
        CheckBox showOutlinesCheck = new CheckBox();
        showOutlinesCheck.Content = "Show what is not drawn (dotted, in the plan)";
        showOutlinesCheck.IsChecked = true;
        showOutlinesCheck.Margin = new Thickness(2.0, 0.0, 0.0, 6.0);
        // Only the picture's display changes here; settings are not touched, so no Refresh is
        // needed.
        showOutlinesCheck.Click += delegate
        {
            section.ShowOutlines = showOutlinesCheck.IsChecked == true;
        };
        DockPanel dockPanel = new DockPanel();
        dockPanel.Margin = new Thickness(12.0);
        DockPanel.SetDock(showOutlinesCheck, Dock.Top);
        dockPanel.Children.Add(showOutlinesCheck);
        dockPanel.Children.Add(new Border
        {
            Child = section,
            BorderBrush = Brushes.Gainsboro,
            BorderThickness = new Thickness(1.0)
        });
        GridSplitter splitter = new GridSplitter();
        splitter.Width = 6.0;
        splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        // With the splitter in column 1, PreviousAndNext makes a drag trade width between the
        // picture column and the options column.
        splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        splitter.Background = new SolidColorBrush(Color.FromRgb(230, 233, 238));
        ScrollViewer optionsScroller = new ScrollViewer();
        optionsScroller.Content = optionsPanel;
        optionsScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(optionsScroller, 2);
        layout.Children.Add(dockPanel);
        layout.Children.Add(splitter);
        layout.Children.Add(optionsScroller);
        base.Content = layout;
        // Fills the pickers and offset boxes from the current settings and sets the first error
        // text and Apply state.
        Refresh();
    }

    /// <summary>
    /// filterMode is the plane index. The entries are the associated level, the level above, then
    /// every level in reverse of settings.Levels order. Unlimited comes last, and only for plane 0
    /// or 3.
    /// </summary>
    private IEnumerable<LevelChoice> LevelChoices(int filterMode)
    {
        // If there is no current level, the label reads "Associated level ()" but the entry is
        // still offered.
        PlanViewRangeSettings.LevelInfo currentLevel = settings.GetCurrentLevel();
        yield return new LevelChoice
        {
            Key = "current",
            Label = "Associated level (" + currentLevel?.Name + ")"
        };
        yield return new LevelChoice
        {
            Key = "above",
            Label = "Level above" + ((settings.GetAboveLevel() == null) ? "" : (" (" + settings.GetAboveLevel().Name + ")"))
        };
        foreach (PlanViewRangeSettings.LevelInfo level in settings.Levels.AsEnumerable().Reverse())
        {
            yield return new LevelChoice
            {
                Key = level.Id.ToString(),
                Label = level.Name + "  (" + LengthUnits.FormatLengthWithUnit(level.Elevation) + ")"
            };
        }
        if (filterMode == 0 || filterMode == 3)
        {
            yield return new LevelChoice
            {
                Key = "unlimited",
                Label = "Unlimited"
            };
        }
    }

    /// <summary>
    /// Rebuilds every control from settings, so any path that changes settings ends here. A plane
    /// whose LevelKind matches no choice key is left with an empty picker.
    /// </summary>
    private void Refresh()
    {
        refreshing = true;
        for (int i = 0; i < 4; i++)
        {
            PlanViewRangeSettings.PlaneRangeSetting range = settings.Ranges[i];
            planePickers[i].SelectedItem = planePickers[i].Items.Cast<LevelChoice>().FirstOrDefault((LevelChoice choice) => choice.Key == range.LevelKind);
            // An unlimited plane has no offset, so its box is cleared and disabled.
            offsetBoxes[i].Text = ((range.LevelKind == "unlimited") ? "" : LengthUnits.FormatLength(range.Offset));
            offsetBoxes[i].IsEnabled = range.LevelKind != "unlimited";
        }
        refreshing = false;
        // A null result means the order is valid; any message is shown as is, and Apply stays
        // disabled until it clears.
        string orderError = settings.ValidateOrder();
        errorText.Text = orderError ?? "";
        applyButton.IsEnabled = orderError == null;
        section.InvalidateVisual();
    }

    /// <summary>
    /// Changes the level a plane refers to while keeping it at the same height where it can. The
    /// height before the change is read first. Offset is then zeroed, so GetRangeValue gives the
    /// new reference alone, and the difference becomes the new offset. For example, a value of 4200
    /// moved to a level at 6000 gets an offset of round(4200 − 6000) = −1800.
    /// </summary>
    private void OnPickerChanged(int index)
    {
        if (!refreshing && planePickers[index].SelectedItem is LevelChoice choice)
        {
            PlanViewRangeSettings.PlaneRangeSetting range = settings.Ranges[index];
            double previous = settings.GetRangeValue(index);
            range.LevelKind = choice.Key;
            // When switching to Unlimited the old offset is left in place, because it is not used
            // while the plane is unlimited.
            if (choice.Key != "unlimited")
            {
                range.Offset = 0.0;
                // Coming from an unlimited plane there is no finite height to keep, so the offset
                // stays 0.
                if (!double.IsInfinity(previous))
                {
                    range.Offset = Math.Round(previous - settings.GetRangeValue(index));
                }
            }
            Refresh();
        }
    }

    /// <summary>
    /// Commits an offset typed for one plane, either on Enter or when the box loses focus.
    /// Unlimited planes are ignored, since their box holds no value.
    /// </summary>
    private void OnOffsetCommitted(int index)
    {
        if (refreshing || settings.Ranges[index].LevelKind == "unlimited")
        {
            return;
        }
        // If the text does not parse, the old offset is kept, and the following Refresh puts the
        // stored value back into the box.
        if (LengthUnits.TryParseLength(offsetBoxes[index].Text, out var offset))
        {
            settings.Ranges[index].Offset = offset;
        }
        Refresh();
    }

    /// <summary>
    /// Colours indexed like the planes; they draw the small swatch beside each plane name.
    /// </summary>
    internal static readonly Color[] LayerColors = new Color[4]
    {
        Color.FromRgb(30, 110, 230),
        Color.FromRgb(220, 40, 40),
        Color.FromRgb(30, 150, 70),
        Color.FromRgb(235, 130, 20)
    };

    /// <summary>
    /// Built again on each call from the current levels, so the level-below preset always uses the
    /// present level list. The keys match the picker's entries as long as IsCeilingPlanView is
    /// unchanged.
    /// </summary>
    private Dictionary<string, Action> Presets()
    {
        PlanViewRangeSettings.LevelInfo startLevel = settings.GetCurrentLevel();
        // The 0.5 margin keeps a level at nearly the same height from counting as "below". With
        // the current level at 3000, a level at 2999.7 fails 2999.7 < 2999.5, so a level at 0
        // would be chosen instead.
        PlanViewRangeSettings.LevelInfo levelBelow = ((startLevel != null) ? settings.Levels.Where((PlanViewRangeSettings.LevelInfo level) => level.Elevation < startLevel.Elevation - 0.5).OrderByDescending((PlanViewRangeSettings.LevelInfo level) => level.Elevation).FirstOrDefault() : null);
        // Parameters come in pairs of level kind and offset, in plane order top, cut, bottom,
        // depth. Each pair replaces the Ranges entry with a new PlaneRangeSetting rather than
        // editing the old one.
        Action<string, double, string, double, string, double, string, double> action = delegate(string topKind, double topOffset, string cutKind, double cutOffset, string bottomKind, double bottomOffset, string depthKind, double depthOffset)
        {
            settings.Ranges[0] = new PlanViewRangeSettings.PlaneRangeSetting
            {
                LevelKind = topKind,
                Offset = topOffset
            };
            settings.Ranges[1] = new PlanViewRangeSettings.PlaneRangeSetting
            {
                LevelKind = cutKind,
                Offset = cutOffset
            };
            settings.Ranges[2] = new PlanViewRangeSettings.PlaneRangeSetting
            {
                LevelKind = bottomKind,
                Offset = bottomOffset
            };
            settings.Ranges[3] = new PlanViewRangeSettings.PlaneRangeSetting
            {
                LevelKind = depthKind,
                Offset = depthOffset
            };
        };
        if (settings.IsCeilingPlanView)
        {
            return new Dictionary<string, Action>
            {
                {
                    "Ceiling plan, Revit's default (cut 2300)",
                    delegate
                    {
                        action("above", 0.0, "current", 2300.0, "current", 0.0, "current", 0.0);
                    }
                },
                {
                    "Look up from 1200 (ceilings and everything hung under them)",
                    delegate
                    {
                        action("above", 0.0, "current", 1200.0, "current", 0.0, "current", 0.0);
                    }
                }
            };
        }
        return new Dictionary<string, Action>
        {
            {
                "Floor plan, Revit's default (cut 1200)",
                delegate
                {
                    action("above", 0.0, "current", 1200.0, "current", 0.0, "current", 0.0);
                }
            },
            {
                "See down to the level below (holes, stairs, voids)",
                delegate
                {
                    // Without a level below, the view depth falls back to the associated level
                    // with a −3000 offset.
                    action("above", 0.0, "current", 1200.0, "current", 0.0, (levelBelow != null) ? levelBelow.Id.ToString() : "current", (levelBelow != null) ? 0.0 : (-3000.0));
                }
            },
            {
                "MEP: everything up to the slab above (cut just under it)",
                delegate
                {
                    // The cut plane refers to the level above with a −50 offset, which places it
                    // just under the next level as the preset name describes.
                    action("above", 0.0, "above", -50.0, "current", 0.0, "current", 0.0);
                }
            },
            {
                "Cut high (2000): doors, windows, low equipment seen",
                delegate
                {
                    action("above", 0.0, "current", 2000.0, "current", 0.0, "current", 0.0);
                }
            }
        };
    }

    /// <summary>
    /// Raised by the picture when it changes the rule, for example by dragging a plane line.
    /// Refresh copies the new values into the fields and re-checks the order.
    /// </summary>
    private void OnSectionChanged()
    {
        Refresh();
    }

    private void OnPresetSelected(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is a string only when an entry is chosen; a cleared selection is skipped.
        if (presetPicker.SelectedItem is string key)
        {
            Presets()[key]();
            Refresh();
        }
    }

    private void OnAllClicked(object sender, RoutedEventArgs e)
    {
        viewChecks.ForEach(delegate(CheckBox check)
        {
            check.IsChecked = true;
        });
    }

    private void OnOnlyThisViewClicked(object sender, RoutedEventArgs e)
    {
        viewChecks.ForEach(delegate(CheckBox check)
        {
            // Restores the initial state, ticking only the source view.
            check.IsChecked = ((PlanViewRangeSettings.ViewEntry)check.Tag).IsSource;
        });
    }

    private void OnApplyClicked(object sender, RoutedEventArgs e)
    {
        // Apply closes the dialog only when the order is valid and at least one view is ticked;
        // otherwise the click does nothing and the dialog stays open. Setting DialogResult closes
        // the modal window and returns true to the caller.
        if (settings.ValidateOrder() == null && GetCheckedIds().Count != 0)
        {
            base.DialogResult = true;
        }
    }
}
