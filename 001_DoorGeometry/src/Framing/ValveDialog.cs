/*
 * Builds a modeless WPF window for browsing a valve library and choosing what to place. It holds a
 * metric or imperial toggle, a category list, a wrapping grid of valve cards, and a detail area
 * with end connection, operator and flip options. Picking a card runs SelectValve, which refills
 * the two combos. Combo and system changes then flow through RefreshDetails, which redraws the
 * preview and the card icon and records the choice. The dialog places nothing itself: it raises
 * PlaceRequested, StopRequested and ValveChanged, and listeners read SelectedValve, EndConnection,
 * Operator, SelectedSystem and IsFlipped. The last valve, system and flip, and each valve kind's
 * end and operator, live in static fields, so a later dialog in the same process starts where the
 * previous one left off.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

internal sealed class ValveDialog : Window
{
  /// <summary>
  /// Win32 message and virtual-key codes that SendEscape uses to post an Esc press to the owner
  /// window.
  /// </summary>
  private const int WmKeyDown = 256;
  private const int WmKeyUp = 257;
  private const int VkEscape = 27;

  private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb((byte)30, (byte)110, (byte)230));
  private static readonly Brush LightBrush = new SolidColorBrush(Color.FromRgb((byte)240, (byte)242, (byte)245));
  private static readonly Brush BorderLineBrush = new SolidColorBrush(Color.FromRgb((byte)207, (byte)216, (byte)220));
  private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb((byte)120, (byte)132, (byte)144));

  /// <summary>
  /// Static, so these outlive each dialog. lastSystem stays null until a system button is clicked;
  /// until then each new dialog takes the system passed to Open.
  /// </summary>
  private static ExportFormat lastValve = ExportFormat.BallValve;
  private static LabelStyle? lastSystem;
  private static bool lastFlip;
  /// <summary>
  /// Keyed by valve kind, so each kind keeps its own end and operator choice. Only RefreshDetails
  /// writes them; CreateCard and SelectValve read them.
  /// </summary>
  private static readonly Dictionary<ExportFormat, EndConnection> lastEnds = new Dictionary<ExportFormat, EndConnection>();
  private static readonly Dictionary<ExportFormat, OperatorType> lastOperators = new Dictionary<ExportFormat, OperatorType>();

  /// <summary>
  /// Native handle of the owning window. When it is zero, SendEscape and FocusOwner do nothing.
  /// </summary>
  private nint ownerHandle;
  private readonly ListBox groupList;
  private readonly WrapPanel valvePanel;
  /// <summary>
  /// Maps each valve kind to its card in the current grid. RebuildCards clears and refills it, so
  /// it holds only the cards of the categories shown.
  /// </summary>
  private readonly Dictionary<ExportFormat, Border> valveCards;
  private readonly Image previewImage;
  private readonly TextBlock nameText;
  private readonly TextBlock subtitleText;
  private readonly TextBlock descriptionText;
  private readonly ComboBox endCombo;
  private readonly ComboBox operatorCombo;
  private readonly Button placeButton;
  private readonly Button stopButton;
  private readonly TextBlock statusText;
  private readonly ToggleButton metricButton;
  private readonly ToggleButton imperialButton;
  private readonly CheckBox flipCheck;
  /// <summary>
  /// True while SelectValve refills and reselects the combos. It suppresses RefreshDetails and
  /// ValveChanged for the selection events that this refill raises.
  /// </summary>
  private bool updating;

  public event Action PlaceRequested;

  public event Action ValveChanged;

  public event Action StopRequested;

  public ExportRequest SelectedValve { get; private set; }

  /// <summary>
  /// Unboxes the Tag of the chosen item. With nothing selected, for example while the combo is
  /// cleared, it gives EndConnection.None.
  /// </summary>
  public EndConnection EndConnection
  {
    get
    {
      ComboBoxItem selectedItem = this.endCombo.SelectedItem as ComboBoxItem;
      return selectedItem != null ? (EndConnection)selectedItem.Tag : EndConnection.None;
    }
  }

  public OperatorType Operator
  {
    get
    {
      ComboBoxItem selectedItem = this.operatorCombo.SelectedItem as ComboBoxItem;
      return selectedItem != null ? (OperatorType)selectedItem.Tag : OperatorType.None;
    }
  }

  public LabelStyle SelectedSystem { get; private set; }

  /// <summary>
  /// An unset check box counts as not flipped.
  /// </summary>
  public bool IsFlipped => this.flipCheck.IsChecked.GetValueOrDefault();

  /// <summary>
  /// Private, so instances come only from Open, which also sets the owner handle.
  /// </summary>
  private ValveDialog(LabelStyle system)
  {
    this.groupList = new ListBox { Width = 170.0, Margin = new Thickness(0.0, 0.0, 10.0, 0.0), BorderThickness = new Thickness(0.0), Background = LightBrush };
    this.valvePanel = new WrapPanel();
    this.valveCards = new Dictionary<ExportFormat, Border>();
    this.previewImage = new Image { Width = 210.0, Height = 130.0, Stretch = Stretch.Uniform, Margin = new Thickness(0.0, 0.0, 12.0, 0.0) };
    this.nameText = new TextBlock { FontSize = 16.0, FontWeight = FontWeights.SemiBold };
    this.subtitleText = new TextBlock { Foreground = MutedBrush, Margin = new Thickness(0.0, 2.0, 0.0, 0.0) };
    this.descriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 4.0, 0.0, 6.0) };
    this.endCombo = new ComboBox { Width = 150.0, Margin = new Thickness(0.0, 0.0, 0.0, 4.0) };
    this.operatorCombo = new ComboBox { Width = 150.0 };
    this.placeButton = new Button { Content = "Place", Padding = new Thickness(18.0, 4.0, 18.0, 4.0), FontWeight = FontWeights.SemiBold, ToolTip = "Then click pipes in the model" };
    this.stopButton = new Button { Content = "Stop", Padding = new Thickness(10.0, 4.0, 10.0, 4.0), Margin = new Thickness(6.0, 0.0, 0.0, 0.0), ToolTip = "Stop placing (Esc)" };
    this.statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };
    this.metricButton = new ToggleButton { Padding = new Thickness(12.0, 4.0, 12.0, 4.0) };
    this.imperialButton = new ToggleButton { Padding = new Thickness(12.0, 4.0, 12.0, 4.0) };
    this.flipCheck = new CheckBox { Content = "Flip flow (turn the valve end for end)", Margin = new Thickness(0.0, 6.0, 0.0, 0.0), ToolTip = "The valve is turned so its flow arrow points the other way along the pipe. Each valve also has the instance parameter 'Flip Flow' in Properties." };
    // A system chosen earlier in this process wins over the one passed in.
    this.SelectedSystem = lastSystem ?? system;
    this.flipCheck.IsChecked = new bool?(lastFlip);
    this.Title = "Fast Valve (Beta) · Valve library";
    this.Width = 720.0;
    this.Height = 600.0;
    this.MinWidth = 560.0;
    this.MinHeight = 480.0;
    this.ShowInTaskbar = false;
    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    this.ResizeMode = ResizeMode.CanResizeWithGrip;
    this.ShowActivated = false;
    // The null Tag marks the all-valves entry, which RebuildCards treats as no category filter.
    this.groupList.Items.Add(new ListBoxItem { Content = "All valves", Tag = null, Padding = new Thickness(8.0, 6.0, 8.0, 6.0) });
    foreach (string group in ValveLibrary.Categories)
    {
      string categoryName = group;
      // The count covers only library valves whose Path equals the category; planned valves are
      // left out. A category with three valves and one planned entry reads as its name followed by
      // (3).
      int valveCount = ValveLibrary.Valves.Count(v => v.Path == categoryName);
      this.groupList.Items.Add(new ListBoxItem
      {
        Content = $"{categoryName}  ({valveCount})",
        Tag = categoryName,
        Padding = new Thickness(8.0, 6.0, 8.0, 6.0)
      });
    }
    this.groupList.SelectionChanged += this.OnGroupChanged;
    Grid browser = new Grid();
    browser.ColumnDefinitions.Add(new ColumnDefinition
    {
      Width = GridLength.Auto
    });
    browser.ColumnDefinitions.Add(new ColumnDefinition());
    browser.Children.Add(this.groupList);
    ScrollViewer scrollViewer = new ScrollViewer
    {
      Content = this.valvePanel,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    Grid.SetColumn(scrollViewer, 1);
    browser.Children.Add(scrollViewer);
    StackPanel details = new StackPanel();
    details.Children.Add(this.nameText);
    details.Children.Add(this.subtitleText);
    details.Children.Add(this.descriptionText);
    details.Children.Add(ValveDialog.Labeled("End connection", this.endCombo));
    details.Children.Add(ValveDialog.Labeled("Operator", this.operatorCombo));
    details.Children.Add(this.flipCheck);
    StackPanel placeButtons = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
    };
    placeButtons.Children.Add(this.placeButton);
    placeButtons.Children.Add(this.stopButton);
    details.Children.Add(placeButtons);
    DockPanel dockPanel = new DockPanel
    {
      Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
    };
    Border element = new Border
    {
      Child = this.previewImage,
      BorderBrush = BorderLineBrush,
      BorderThickness = new Thickness(1.0),
      Background = Brushes.White,
      Padding = new Thickness(6.0),
      Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
      VerticalAlignment = VerticalAlignment.Top
    };
    DockPanel.SetDock(element, Dock.Left);
    dockPanel.Children.Add(element);
    dockPanel.Children.Add(details);
    StackPanel systemRow = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
    };
    systemRow.Children.Add(new TextBlock
    {
      Text = "System",
      Width = 70.0,
      VerticalAlignment = VerticalAlignment.Center,
      FontWeight = FontWeights.SemiBold
    });
    this.metricButton.Content = ValveLibrary.StandardLabel(LabelStyle.Metric);
    this.imperialButton.Content = ValveLibrary.StandardLabel(LabelStyle.Imperial);
    this.imperialButton.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
    systemRow.Children.Add(this.metricButton);
    systemRow.Children.Add(this.imperialButton);
    this.metricButton.Click += this.OnMetricClick;
    this.imperialButton.Click += this.OnImperialClick;
    Grid layout = new Grid();
    layout.Margin = new Thickness(12.0);
    layout.RowDefinitions.Add(new RowDefinition
    {
      Height = GridLength.Auto
    });
    layout.RowDefinitions.Add(new RowDefinition());
    layout.RowDefinitions.Add(new RowDefinition
    {
      Height = GridLength.Auto
    });
    layout.RowDefinitions.Add(new RowDefinition
    {
      Height = GridLength.Auto
    });
    layout.Children.Add(systemRow);
    Grid.SetRow(browser, 1);
    layout.Children.Add(browser);
    Grid.SetRow(dockPanel, 2);
    layout.Children.Add(dockPanel);
    Grid.SetRow(this.statusText, 3);
    layout.Children.Add(this.statusText);
    this.Content = layout;
    this.endCombo.SelectionChanged += this.OnEndChanged;
    this.operatorCombo.SelectionChanged += this.OnOperatorChanged;
    this.placeButton.Click += this.OnPlaceClick;
    this.flipCheck.Click += this.OnFlipClick;
    this.stopButton.Click += this.OnStopClick;
    this.UpdateSystemButtons();
    // Setting the index raises SelectionChanged, so OnGroupChanged runs RebuildCards here. This
    // fills valveCards before SelectValve, which needs the cards to refresh the selected icon and
    // highlight it.
    this.groupList.SelectedIndex = 0;
    // lastValve starts at ExportFormat.BallValve, so a library lookup for it must succeed on first
    // opening.
    this.SelectValve(ValveLibrary.Get(lastValve));
    this.ShowStatus("Choose a valve, then Place and click pipes in the model. The size follows each pipe.");
  }

  /// <summary>
  /// Show does not block, so the caller subscribes to the events on the returned instance. Setting
  /// the native owner keeps the window tied to the host window, and SetPlacing(false) gives the
  /// idle look and disables Stop before the first paint.
  /// </summary>
  public static ValveDialog Open(nint owner, LabelStyle system)
  {
    ValveDialog dialog = new ValveDialog(system) { ownerHandle = owner };
    new WindowInteropHelper(dialog).Owner = owner;
    dialog.SetPlacing(false);
    dialog.Show();
    return dialog;
  }

  /// <summary>
  /// Puts a caption of fixed width 110 beside a control, so the captions line up and every control
  /// starts at the same x.
  /// </summary>
  private static FrameworkElement Labeled(string label, Control control)
  {
    StackPanel element = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
    };
    element.Children.Add(new TextBlock
    {
      Text = label,
      Width = 110.0,
      VerticalAlignment = VerticalAlignment.Center
    });
    element.Children.Add(control);
    return element;
  }

  /// <summary>
  /// Records the system on this dialog and statically. It then rebuilds every card, because card
  /// icons and source labels depend on the system, and redraws the details before telling
  /// listeners.
  /// </summary>
  private void SetSystem(LabelStyle system)
  {
    this.SelectedSystem = system;
    lastSystem = system;
    this.UpdateSystemButtons();
    this.RebuildCards();
    this.RefreshDetails();
    this.ValveChanged?.Invoke();
  }

  /// <summary>
  /// A ToggleButton flips its own IsChecked before its Click handler runs. Setting both buttons
  /// here from SelectedSystem overrides that, even when the already lit button is clicked again.
  /// </summary>
  private void UpdateSystemButtons()
  {
    this.metricButton.IsChecked = new bool?(this.SelectedSystem == LabelStyle.Metric);
    this.imperialButton.IsChecked = new bool?(this.SelectedSystem == LabelStyle.Imperial);
    foreach (ToggleButton toggleButton in new ToggleButton[] { this.metricButton, this.imperialButton })
    {
      bool isChecked = toggleButton.IsChecked.GetValueOrDefault();
      toggleButton.Background = isChecked ? AccentBrush : LightBrush;
      toggleButton.Foreground = isChecked ? Brushes.White : Brushes.Black;
    }
  }

  /// <summary>
  /// Rebuilds the grid for the selected category, or for every category when the all-valves entry
  /// is chosen or nothing is selected. Each category gets a header, its valves as clickable cards
  /// and its planned valves as faded placeholders. The highlight is then reapplied to the new
  /// cards.
  /// </summary>
  private void RebuildCards()
  {
    string selectedGroup = (this.groupList.SelectedItem as ListBoxItem)?.Tag as string;
    this.valvePanel.Children.Clear();
    this.valveCards.Clear();
    foreach (string group in ValveLibrary.Categories.Where(g => selectedGroup == null || g == selectedGroup))
    {
      string groupName = group;
      // The large width makes the WrapPanel give the header a row of its own, so each category's
      // cards start on a fresh line.
      this.valvePanel.Children.Add(new TextBlock
      {
        Text = groupName,
        FontWeight = FontWeights.SemiBold,
        Foreground = MutedBrush,
        Width = 2000.0,
        Margin = new Thickness(2.0, 6.0, 0.0, 4.0)
      });
      foreach (ExportRequest valve in ValveLibrary.Valves.Where(v => v.Path == groupName))
        this.valvePanel.Children.Add(this.CreateCard(valve));
      // Each planned entry is used as a pair: Item2 is matched against the category and Item1 is
      // shown as the card name.
      foreach ((string, string) upcoming in ValveLibrary.PlannedValves.Where(c => c.Item2 == groupName))
        this.valvePanel.Children.Add(ValveDialog.CreateComingSoonCard(upcoming.Item1));
    }
    this.HighlightSelection();
  }

  /// <summary>
  /// The icon uses the end and operator last chosen for this valve kind, or None when the kind has
  /// no remembered choice. A card therefore shows the last configuration picked for it.
  /// </summary>
  private Border CreateCard(ExportRequest valve)
  {
    StackPanel content = new StackPanel();
    EndConnection end;
    OperatorType op;
    content.Children.Add(new Image
    {
      Source = IconRenderer.RenderIcon(valve, this.SelectedSystem, lastEnds.TryGetValue(valve.Mode, out end) ? end : EndConnection.None, lastOperators.TryGetValue(valve.Mode, out op) ? op : OperatorType.None, 80),
      Width = 130.0,
      Height = 80.0,
      Stretch = Stretch.Uniform
    });
    content.Children.Add(new TextBlock
    {
      Text = valve.Name,
      FontWeight = FontWeights.SemiBold,
      TextAlignment = TextAlignment.Center,
      Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
    });
    content.Children.Add(new TextBlock
    {
      Text = ValveLibrary.SourceLabel(valve, this.SelectedSystem),
      FontSize = 10.5,
      Foreground = MutedBrush,
      TextAlignment = TextAlignment.Center,
      TextWrapping = TextWrapping.Wrap
    });
    Border card = new Border
    {
      Child = content,
      Width = 150.0,
      Padding = new Thickness(6.0),
      Margin = new Thickness(0.0, 0.0, 8.0, 8.0),
      Background = Brushes.White,
      BorderBrush = BorderLineBrush,
      BorderThickness = new Thickness(1.0),
      CornerRadius = new CornerRadius(4.0),
      Cursor = Cursors.Hand,
      ToolTip = valve.Description
    };
    // The lambda captures this valve, so a left click on the card selects it.
    card.MouseLeftButtonUp += (s, e) => this.SelectValve(valve);
    // If two valves share a Mode, the later card replaces the earlier one here. Only that card can
    // then be highlighted or have its icon refreshed.
    this.valveCards[valve.Mode] = card;
    return card;
  }

  /// <summary>
  /// The placeholder has no click handler and no entry in valveCards, so it can never be selected
  /// or highlighted.
  /// </summary>
  private static Border CreateComingSoonCard(string name)
  {
    StackPanel stackPanel = new StackPanel();
    stackPanel.Opacity = 0.55;
    stackPanel.Children.Add(new Border
    {
      Height = 80.0,
      Background = LightBrush,
      CornerRadius = new CornerRadius(3.0),
      Child = new TextBlock
      {
        Text = "Coming soon",
        Foreground = MutedBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
      }
    });
    stackPanel.Children.Add(new TextBlock
    {
      Text = name,
      FontWeight = FontWeights.SemiBold,
      TextAlignment = TextAlignment.Center,
      TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
    });
    return new Border
    {
      Child = stackPanel,
      Width = 150.0,
      Padding = new Thickness(6.0),
      Margin = new Thickness(0.0, 0.0, 8.0, 8.0),
      BorderBrush = BorderLineBrush,
      BorderThickness = new Thickness(1.0),
      CornerRadius = new CornerRadius(4.0)
    };
  }

  /// <summary>
  /// Ends are offered as None plus the valve's Steps. Operators are the valve's Items, with a None
  /// entry first only when there are several. The remembered choices for this kind are then
  /// reselected. RefreshDetails, the highlight and a single ValveChanged run only after updating is
  /// cleared.
  /// </summary>
  private void SelectValve(ExportRequest valve)
  {
    this.SelectedValve = valve;
    // Stored statically, so the next dialog opens on this valve.
    lastValve = valve.Mode;
    this.updating = true;
    this.endCombo.Items.Clear();
    this.endCombo.Items.Add(new ComboBoxItem
    {
      Content = ValveLibrary.ConnectionLabel(EndConnection.None),
      Tag = EndConnection.None
    });
    foreach (EndConnection step in valve.Steps)
    {
      this.endCombo.Items.Add(new ComboBoxItem
      {
        Content = ValveLibrary.ConnectionLabel(step),
        Tag = step
      });
    }
    this.operatorCombo.Items.Clear();
    // The EndConnection.None entry for operators is only offered when the valve has a choice; with
    // one operator that operator is the first item, and the combo is disabled below.
    if (valve.Items.Length > 1)
      this.operatorCombo.Items.Add(new ComboBoxItem
      {
        Content = ValveLibrary.OperatorLabel(OperatorType.None),
        Tag = OperatorType.None
      });
    foreach (OperatorType item in valve.Items)
    {
      this.operatorCombo.Items.Add(new ComboBoxItem
      {
        Content = ValveLibrary.OperatorLabel(item),
        Tag = item
      });
    }
    EndConnection lastEnd;
    OperatorType lastOperator;
    // A kind that was never configured falls back to None for both.
    if (!lastEnds.TryGetValue(valve.Mode, out lastEnd))
      lastEnd = EndConnection.None;
    if (!lastOperators.TryGetValue(valve.Mode, out lastOperator))
      lastOperator = OperatorType.None;
    // If the remembered value is not offered by this valve, the first item is taken instead, which
    // for ends is always the EndConnection.None entry added above.
    this.endCombo.SelectedItem = this.endCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(c => (EndConnection)c.Tag == lastEnd) ?? this.endCombo.Items[0];
    // With a single operator there is no None entry, so a remembered None matches nothing and the
    // lone operator is taken. For example, with Items holding only Gear, Gear is selected and the
    // combo is disabled.
    this.operatorCombo.SelectedItem = this.operatorCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(c => (OperatorType)c.Tag == lastOperator) ?? this.operatorCombo.Items[0];
    this.operatorCombo.IsEnabled = valve.Items.Length > 1;
    this.updating = false;
    this.nameText.Text = valve.Name;
    this.RefreshDetails();
    this.HighlightSelection();
    this.ValveChanged?.Invoke();
  }

  /// <summary>
  /// Brings the preview, subtitle, description and the selected card's icon in line with the
  /// current valve, system, end and operator. It also stores end and operator as the remembered
  /// choice for this kind. Nothing happens before the first valve is selected.
  /// </summary>
  private void RefreshDetails()
  {
    // Skipped during SelectValve's refill; otherwise a half-built combo would store
    // EndConnection.None or OperatorType.None as this valve's remembered choice.
    if (this.updating || this.SelectedValve == null)
      return;
    lastEnds[this.SelectedValve.Mode] = this.EndConnection;
    lastOperators[this.SelectedValve.Mode] = this.Operator;
    this.previewImage.Source = IconRenderer.RenderIcon(this.SelectedValve, this.SelectedSystem, this.EndConnection, this.Operator, 80);
    this.subtitleText.Text = this.SelectedValve.Path + " · " + ValveLibrary.SourceLabel(this.SelectedValve, this.SelectedSystem);
    // The hint only appears when the valve is left on EndConnection.None and could become
    // EndConnection.Threaded, and names the size threshold in the chosen system; ExportFormat.ButterflyValve uses a
    // higher lever limit below (DN150 or 6" instead of DN100 or 4").
    string hint = this.EndConnection == EndConnection.None && this.SelectedValve.Steps.Contains(EndConnection.Threaded) ? (this.SelectedSystem == LabelStyle.Imperial ? " Auto: threaded up to 2\", flanged above." : " Auto: threaded up to DN50, flanged above.") : "";
    // For example, a butterfly valve in metric with the operator left on None gets " Lever up to
    // DN150, gear above." appended.
    if (this.Operator == OperatorType.None && this.SelectedValve.Items.Contains(OperatorType.Gear))
      hint += this.SelectedValve.Mode == ExportFormat.ButterflyValve ? (this.SelectedSystem == LabelStyle.Imperial ? " Lever up to 6\", gear above." : " Lever up to DN150, gear above.") : (this.SelectedSystem == LabelStyle.Imperial ? " Lever up to 4\", gear above." : " Lever up to DN100, gear above.");
    this.descriptionText.Text = this.SelectedValve.Description + hint;
    // ChooseCandidate gets the same arguments as RenderIcon above. Its Format result for the
    // system is appended as the picture caption.
    LabelFormatter label = IconRenderer.ChooseCandidate(this.SelectedValve, this.SelectedSystem, this.EndConnection, this.Operator, 80);
    TextBlock description = this.descriptionText;
    description.Text = description.Text + " Picture: " + label.Format(this.SelectedSystem) + ".";
    Border border;
    // Stops here when the selected valve has no card in the grid, for example when its category is
    // filtered out.
    if (!this.valveCards.TryGetValue(this.SelectedValve.Mode, out border) || !(border.Child is StackPanel child))
      return;
    // The first child is the Image that CreateCard adds first.
    if (child.Children[0] is Image image)
      image.Source = IconRenderer.RenderIcon(this.SelectedValve, this.SelectedSystem, this.EndConnection, this.Operator, 80);
  }

  /// <summary>
  /// The card whose key equals the selected Mode gets the thicker accent border, and every other
  /// card gets the normal one. With no selection, no card is highlighted.
  /// </summary>
  private void HighlightSelection()
  {
    foreach (KeyValuePair<ExportFormat, Border> keyValuePair in this.valveCards)
    {
      bool selected = this.SelectedValve != null && keyValuePair.Key == this.SelectedValve.Mode;
      keyValuePair.Value.BorderBrush = selected ? AccentBrush : BorderLineBrush;
      keyValuePair.Value.BorderThickness = new Thickness(selected ? 2.5 : 1.0);
    }
  }

  /// <summary>
  /// Rebuilding leaves SelectedValve unchanged. If the selected valve's category is hidden, its
  /// card is simply absent.
  /// </summary>
  private void OnGroupChanged(object sender, SelectionChangedEventArgs e)
  {
    this.RebuildCards();
  }

  private void OnMetricClick(object sender, RoutedEventArgs e)
  {
    this.SetSystem(LabelStyle.Metric);
  }

  private void OnImperialClick(object sender, RoutedEventArgs e)
  {
    this.SetSystem(LabelStyle.Imperial);
  }

  /// <summary>
  /// RefreshDetails runs first, so the stored choice and the preview are current before listeners
  /// read EndConnection. During SelectValve's refill both steps are skipped.
  /// </summary>
  private void OnEndChanged(object sender, SelectionChangedEventArgs e)
  {
    this.RefreshDetails();
    if (this.updating)
      return;
    this.ValveChanged?.Invoke();
  }

  /// <summary>
  /// Same order as OnEndChanged: details are refreshed before listeners read Operator.
  /// </summary>
  private void OnOperatorChanged(object sender, SelectionChangedEventArgs e)
  {
    this.RefreshDetails();
    if (this.updating)
      return;
    this.ValveChanged?.Invoke();
  }

  private void OnPlaceClick(object sender, RoutedEventArgs e)
  {
    this.PlaceRequested?.Invoke();
  }

  /// <summary>
  /// Saves the flip statically for the next dialog. The preview is not redrawn, since
  /// RefreshDetails does not use the flip state.
  /// </summary>
  private void OnFlipClick(object sender, RoutedEventArgs e)
  {
    lastFlip = this.IsFlipped;
    this.ValveChanged?.Invoke();
  }

  private void OnStopClick(object sender, RoutedEventArgs e)
  {
    this.StopRequested?.Invoke();
  }

  [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
  private static extern bool SetForegroundWindow(nint hWnd);

  [DllImport("user32.dll", EntryPoint = "PostMessage")]
  private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

  /// <summary>
  /// Changes only the look and text of Place and whether Stop is enabled. Open calls it with false
  /// before the first show.
  /// </summary>
  public void SetPlacing(bool placing)
  {
    this.placeButton.Background = placing ? AccentBrush : LightBrush;
    this.placeButton.Foreground = placing ? Brushes.White : Brushes.Black;
    this.placeButton.Content = placing ? "Placing… click pipes" : "Place";
    this.stopButton.IsEnabled = placing;
  }

  /// <summary>
  /// A null text shows as empty. When ok is false the message is drawn in Firebrick instead of
  /// black.
  /// </summary>
  public void ShowStatus(string text, bool ok = true)
  {
    this.statusText.Text = text ?? "";
    this.statusText.Foreground = ok ? Brushes.Black : Brushes.Firebrick;
  }

  /// <summary>
  /// Posts an Esc key-down and then a key-up to the owner's message queue. PostMessage returns
  /// without waiting, and its results are ignored.
  /// </summary>
  public void SendEscape()
  {
    if (this.ownerHandle == IntPtr.Zero)
      return;
    ValveDialog.PostMessage(this.ownerHandle, WmKeyDown, (nint)VkEscape, IntPtr.Zero);
    ValveDialog.PostMessage(this.ownerHandle, WmKeyUp, (nint)VkEscape, IntPtr.Zero);
  }

  /// <summary>
  /// Asks Windows to bring the owner window to the foreground; the returned bool is ignored.
  /// </summary>
  public void FocusOwner()
  {
    if (this.ownerHandle == IntPtr.Zero)
      return;
    ValveDialog.SetForegroundWindow(this.ownerHandle);
  }
}
