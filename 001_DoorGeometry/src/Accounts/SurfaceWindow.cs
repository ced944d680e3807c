/*
 * Runs a modal dialog that lets the user pick terrain and accuracy settings, asks the caller to
 * recalculate a surface from them, and reports the result. The constructor builds every control in
 * code, shows the request it was given without recalculating, and only then wires the handlers.
 * After that, each terrain or accuracy change, Enter in a box, an edited box losing focus,
 * Defaults or More points ends in Recalculate. Recalculate validates both boxes, calls the
 * recalculate delegate, hands the new result to the show delegate and refreshes the status and
 * details through UpdateResult. The updating flag is raised while code itself changes selections,
 * so those changes do not trigger extra recalculations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using Framing;
using WindowGeometry;

namespace Accounts;

/// <summary>
/// The Fast Surface dialog. It picks the terrain and the accuracy and, for a Custom accuracy,
/// the tolerance and the point limit; every change recalculates the surface through the caller
/// and shows its points. Apply closes it with the current result.
/// </summary>
public sealed class SurfaceWindow : Window
{
  // Recalculates the surface for a terrain, a tolerance in millimetres and a point limit.
  private readonly Func<string, double, int, SurfaceRequest> recalculate;

  // Shows the surface in the view, with or without the ground and the objects left out.
  private readonly Action<SurfaceRequest, bool> showSurface;

  // The project's Settings > Surface values, the starting point of the controls.
  private readonly FitSettings settings;
  /// <summary>
  /// Items are added in the order of terrainNames, so SelectedIndex indexes straight into that
  /// list.
  /// </summary>
  private readonly ComboBox terrainBox;
  /// <summary>
  /// Items are added in the order of accuracyNames, so SelectedIndex indexes straight into that
  /// list, although the items show descriptions.
  /// </summary>
  private readonly ComboBox accuracyBox;
  /// <summary>
  /// Filled only when the terrain is Auto and the result reports the choice it made; collapsed
  /// otherwise.
  /// </summary>
  private readonly TextBlock autoChoiceText;
  /// <summary>
  /// Holds the tolerance and point limit boxes; visible only while the accuracy is Custom.
  /// </summary>
  private readonly StackPanel customPanel;
  private readonly TextBox toleranceBox;
  private readonly TextBox pointLimitBox;
  /// <summary>
  /// Recalculate enforces these bounds on the typed limit, and MaxPointLimit also caps the count
  /// the More points button may offer.
  /// </summary>
  public const int MinPointLimit = 50;
  public const int MaxPointLimit = 20000;
  private readonly CheckBox showGroundCheck;
  private readonly TextBlock statusDot;
  private readonly TextBlock statusText;
  /// <summary>
  /// Its content is set in UpdateResult; the click handler reads it only for the log line.
  /// </summary>
  private readonly Button morePointsButton;
  private readonly TextBlock detailsText;
  private readonly Expander detailsExpander;
  private readonly TextBlock errorText;
  private readonly Button applyButton;
  private readonly List<string> terrainNames;
  private readonly List<string> accuracyNames;
  /// <summary>
  /// Set while code changes selections or boxes, so the selection and lost-focus handlers return
  /// early instead of recalculating once per change.
  /// </summary>
  private bool updating;
  private string terrain;
  private string accuracy;
  /// <summary>
  /// Null after a recalculation failed; this disables Apply and makes UseMorePoints do nothing.
  /// </summary>
  private SurfaceRequest result;
  private bool applied;
  /// <summary>
  /// Holds the last tolerance that recalculated without error, starting from the request's
  /// threshold; a failed attempt leaves it unchanged.
  /// </summary>
  private double tolerance;
  /// <summary>
  /// Taken from the box as soon as the box parses within range, even when the recalculation that
  /// follows fails.
  /// </summary>
  private int pointCount;

  /// <summary>
  /// The last successful recalculation, or null. Apply is enabled only while it is non-null, so an
  /// applied dialog always has a result.
  /// </summary>
  public SurfaceRequest Result
  {
    get => result;
    private set => result = value;
  }

  /// <summary>
  /// Becomes true only through Apply; Cancel, Escape or closing the window leave it false.
  /// </summary>
  public bool Applied
  {
    get => applied;
    private set => applied = value;
  }

  /// <summary>The terrain choice.</summary>
  public string Terrain => terrain;

  /// <summary>The accuracy box choice ("Auto", "Detailed", "Custom").</summary>
  public string Accuracy => accuracy;

  /// <summary>The tolerance box value, in millimetres.</summary>
  public double Tolerance
  {
    get => tolerance;
    private set => tolerance = value;
  }

  /// <summary>The point limit box value.</summary>
  public int PointCount
  {
    get => pointCount;
    private set => pointCount = value;
  }

  // The terrain pick of the dropdown: a small icon and the terrain's label.
  private static StackPanel CreateTerrainPick(string name)
  {
    // Builds a horizontal row with a 16 by 16 icon canvas and, after it, the terrain's label.
    StackPanel pick = new()
     { Orientation = System.Windows.Controls.Orientation.Horizontal };
    Canvas icon = new()
    {
      Width = 16,
      Height = 16,
      Margin = new Thickness(0, 0, 7, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    // Each known terrain name draws one or two filled paths, and any other name falls back to the
    // default icon.
    switch (name)
    {
      case "Auto":
        AddPath(icon, "M8,0 L9.6,6.4 16,8 9.6,9.6 8,16 6.4,9.6 0,8 6.4,6.4 Z", "#7B5CD6");
        AddPath(icon, "M13.5,0.5 L14.1,1.9 15.5,2.5 14.1,3.1 13.5,4.5 12.9,3.1 11.5,2.5 12.9,1.9 Z", "#B49CF0");
        break;
      case "Flat":
        AddPath(icon, "M0,9 H16 V10.5 H0 Z", "#6AA84F");
        AddPath(icon, "M0,10.5 H16 V15 H0 Z", "#A0794F");
        break;
      case "Urban":
        AddPath(icon, "M0.5,16 V8 H4.5 V16 Z M5.5,16 V2 H10.5 V16 Z M11.5,16 V6 H15.5 V16 Z", "#5B7A99");
        AddPath(icon, "M7,4 H9 V6 H7 Z M7,8 H9 V10 H7 Z M2,10 H3 V11 H2 Z M13,8 H14 V9 H13 Z", "#DCE6F0");
        break;
      case "Slope":
        AddPath(icon, "M0,16 L6,5 L9,9 L11.5,6 L16,16 Z", "#7A8B5A");
        AddPath(icon, "M6,5 L7.6,8 6,7.2 4.6,7.6 Z", "#FFFFFF");
        break;
      case "Trees":
        AddPath(icon, "M7,10 H9 V16 H7 Z", "#7A5230");
        AddPath(icon, "M8,0.5 C11.5,0.5 13.5,3.2 13.5,6 C13.5,9 11,11.5 8,11.5 C5,11.5 2.5,9 2.5,6 C2.5,3.2 4.5,0.5 8,0.5 Z", "#3E9B4F");
        break;
      default:
        AddPath(icon, "M6.8,0 H9.2 L9.6,2.3 L11.5,3.1 L13.4,1.7 L15.1,3.4 L13.7,5.3 L14.5,7.2 L16,7.6 V9.2 L14.5,9.6 L13.7,11.5 L15.1,13.4 L13.4,15.1 L11.5,13.7 L9.6,14.5 L9.2,16 H6.8 L6.4,14.5 L4.5,13.7 L2.6,15.1 L0.9,13.4 L2.3,11.5 L1.5,9.6 L0,9.2 V6.8 L1.5,6.4 L2.3,4.5 L0.9,2.6 L2.6,0.9 L4.5,2.3 L6.4,1.5 Z M8,5 A3,3 0 1 0 8,11 A3,3 0 1 0 8,5 Z", "#7F8790");
        break;
    }
    pick.Children.Add(icon);
    // The row shows the preset's label rather than the raw name, while selection still maps by
    // index to terrainNames.
    pick.Children.Add(new TextBlock
    {
      Text = TerrainPresets.GetTerrainLabel(name),
      VerticalAlignment = VerticalAlignment.Center
    });
    return pick;
  }

  private static void AddPath(Canvas canvas, string data, string color)
  {
    System.Windows.Controls.UIElementCollection children = canvas.Children;
    // Geometry.Parse reads WPF path markup and throws on a malformed string.
    System.Windows.Shapes.Path path = new() { Data = System.Windows.Media.Geometry.Parse(data) };
    // ConvertFromString returns an object, so the cast unboxes the parsed colour.
    path.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    children.Add(path);
  }

  private SurfaceWindow(string elementName, SurfaceRequest request, FitSettings fitSettings, string accuracyChoice, Func<string, double, int, SurfaceRequest> recalculateSurface, Action<SurfaceRequest, bool> showSurfaceInView)
  {
    terrainBox = new()
    {
      Height = 26,
      VerticalContentAlignment = VerticalAlignment.Center
    };
    accuracyBox = new()
    {
      Height = 26,
      VerticalContentAlignment = VerticalAlignment.Center
    };
    autoChoiceText = new()
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = Brushes.DimGray,
      FontSize = 12,
      Margin = new Thickness(0, 3, 0, 8)
    };
    customPanel = new()
    {
      Orientation = System.Windows.Controls.Orientation.Horizontal,
      Margin = new Thickness(0, 6, 0, 0)
    };
    toleranceBox = new() { Width = 70, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
    pointLimitBox = new()
    {
      Width = 64,
      Height = 26,
      VerticalContentAlignment = VerticalAlignment.Center,
      Padding = new Thickness(4, 0, 4, 0)
    };
    showGroundCheck = new()
    {
      Content = "Show the ground (green) and the objects left out (red) in the view",
      Margin = new Thickness(0, 12, 0, 0)
    };
    statusDot = new()
    {
      Text = "●",
      FontSize = 16,
      Margin = new Thickness(0, 0, 8, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    statusText = new()
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = ButtonStyles.TextBrush,
      FontWeight = FontWeights.SemiBold,
      VerticalAlignment = VerticalAlignment.Center
    };
    morePointsButton = ButtonStyles.CreateCancelButton("");
    detailsText = new()
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = ButtonStyles.TextBrush,
      LineHeight = 19,
      FontSize = 12
    };
    detailsExpander = new()
    {
      Header = "Details",
      Margin = new Thickness(0, 6, 0, 0)
    };
    errorText = new()
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = ButtonStyles.WarningBrush,
      Margin = new Thickness(0, 6, 0, 0)
    };
    // Copies the preset name lists, so the item order, and therefore the index mapping, is fixed
    // for the dialog's lifetime.
    terrainNames = new(TerrainPresets.TerrainNames);
    accuracyNames = new(DensityPresets.DensityNames);
    recalculate = recalculateSurface;
    showSurface = showSurfaceInView;
    settings = fitSettings;
    Result = request;
    terrain = request.Terrain;
    // If the normalized choice is not in accuracyNames, the box falls back to the first entry
    // below while the field keeps this value.
    accuracy = DensityPresets.NormalizeDensity(accuracyChoice);
    Tolerance = request.Threshold;
    // The point limit starts from the project setting, not from the request.
    PointCount = fitSettings.FastSurfaceMaxPoints;
    Title = "Fast Surface";
    Width = 500;
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;
    Background = Brushes.White;
    FontFamily = new FontFamily("Segoe UI");
    FontSize = 13;
    updating = true;
    StackPanel root = new()
    {
      Margin = new Thickness(20, 16, 20, 18)
    };
    root.Children.Add(new TextBlock
    {
      Text = "Fit the " + elementName + " to the scanned ground",
      FontSize = 14,
      FontWeight = FontWeights.SemiBold,
      Foreground = ButtonStyles.TextBrush,
      TextWrapping = TextWrapping.Wrap
    });
    Grid grid = new()
    {
      Margin = new Thickness(0, 12, 0, 0)
    };
    grid.ColumnDefinitions.Add(new ColumnDefinition
    {
      Width = new GridLength(78)
    });
    grid.ColumnDefinitions.Add(new ColumnDefinition
    {
      Width = new GridLength(1, GridUnitType.Star)
    });
    // The four rows hold, in order, the terrain box, the auto-choice text, the accuracy box and
    // the custom panel.
    for (int row = 0; row < 4; row++)
    {
      grid.RowDefinitions.Add(new RowDefinition
      {
        Height = GridLength.Auto
      });
    }

    Place(grid, CreateLabel("Terrain"), 0, 0);
    foreach (string name in terrainNames)
    {
      terrainBox.Items.Add(CreateTerrainPick(name));
    }

    // IndexOf gives -1 for an unknown terrain, and Max(0, …) then selects the first item. The
    // handler is attached afterwards, so this selection does not recalculate.
    terrainBox.SelectedIndex = System.Math.Max(0, terrainNames.IndexOf(terrain));
    terrainBox.SelectionChanged += OnTerrainChanged;
    Place(grid, terrainBox, 1, 0);
    Place(grid, autoChoiceText, 1, 1);
    Place(grid, CreateLabel("Accuracy"), 0, 2);
    foreach (string name in accuracyNames)
    {
      // Each item is a description built from the settings; the selected index still maps into
      // accuracyNames.
      accuracyBox.Items.Add(DensityPresets.GetDensityDescription(name, fitSettings));
    }

    accuracyBox.SelectedIndex = System.Math.Max(0, accuracyNames.IndexOf(accuracy));
    accuracyBox.SelectionChanged += OnAccuracyChanged;
    Place(grid, accuracyBox, 1, 2);

    // The tolerance is written with LengthUnits so that TryParseLength reads it back; the count
    // uses the invariant culture so NormalizeCount can strip grouping.
    toleranceBox.Text = LengthUnits.FormatLength(Tolerance);
    pointLimitBox.Text = PointCount.ToString(CultureInfo.InvariantCulture);
    pointLimitBox.ToolTip = string.Format("At most this many points inside the boundary ({0} to {1}). More points follow the ground closer on large or rough sites; Apply takes longer.", MinPointLimit, MaxPointLimit);
    toleranceBox.ToolTip = "The surface passes within this of the scanned ground everywhere, if the points allow. Smaller: more points, closer to the scan.";
    // Both boxes recalculate on Enter, or on losing focus when their text differs from the stored
    // values.
    foreach (TextBox box in new[]
    {
      toleranceBox,
      pointLimitBox
    })
    {
      box.KeyDown += OnBoxKeyDown;
      box.LostKeyboardFocus += OnBoxLostFocus;
    }

    customPanel.Children.Add(new TextBlock { Text = "tolerance", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
    customPanel.Children.Add(toleranceBox);
    // The unit label is "mm" unless LengthUnits reports imperial units, in which case it is left
    // empty.
    customPanel.Children.Add(new TextBlock
    {
      Text = LengthUnits.IsImperial(null) ? "" : "mm",
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(6, 0, 14, 0)
    });
    customPanel.Children.Add(new TextBlock { Text = "max points", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
    customPanel.Children.Add(pointLimitBox);
    Place(grid, customPanel, 1, 3);
    root.Children.Add(grid);
    StackPanel statusLine = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    statusLine.Children.Add(statusDot);
    statusLine.Children.Add(statusText);
    StackPanel resultPanel = new();
    resultPanel.Children.Add(statusLine);
    morePointsButton.Margin = new Thickness(0, 8, 0, 0);
    morePointsButton.HorizontalAlignment = HorizontalAlignment.Left;
    morePointsButton.Click += OnMorePointsClick;
    resultPanel.Children.Add(morePointsButton);
    detailsExpander.Content = new Border
    {
      Padding = new Thickness(18, 4, 0, 0),
      Child = detailsText
    };
    resultPanel.Children.Add(detailsExpander);
    // The result and the Details expander share one frame so the Details is clearly part of it.
    root.Children.Add(new Border
    {
      BorderBrush = ButtonStyles.OutlineBrush,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(4),
      Padding = new Thickness(10, 8, 10, 8),
      Margin = new Thickness(0, 14, 0, 0),
      Child = resultPanel
    });
    errorText.Visibility = Visibility.Collapsed;
    root.Children.Add(errorText);
    // Toggling only re-shows the current Result, which may be null, with or without the ground;
    // nothing is recalculated.
    showGroundCheck.Checked += OnShowGroundChecked;
    showGroundCheck.Unchecked += OnShowGroundUnchecked;
    root.Children.Add(showGroundCheck);
    Button defaultsButton = ButtonStyles.CreateCancelButton("Defaults");
    // The tooltip matches OnDefaultsClick, which sets a tolerance of 20 and Auto for both boxes
    // but leaves the point limit box as it is.
    defaultsButton.ToolTip = "Terrain Auto, accuracy Auto, tolerance " + LengthUnits.FormatMillimetres(20d, "0");
    defaultsButton.Click += OnDefaultsClick;
    applyButton = ButtonStyles.CreateDefaultButton("Apply");
    applyButton.IsDefault = true;
    applyButton.Click += OnApplyClick;
    Button cancelButton = ButtonStyles.CreateCancelButton("Cancel");
    // Escape closes the dialog without setting Applied.
    cancelButton.IsCancel = true;
    DockPanel buttons = new()
    {
      Margin = new Thickness(0, 16, 0, 0),
      LastChildFill = false
    };
    defaultsButton.Margin = new Thickness(0);
    // With LastChildFill off, Defaults stays at the left. Cancel is docked right first, so it
    // takes the far right and Apply sits to its left.
    System.Windows.Controls.DockPanel.SetDock(defaultsButton, Dock.Left);
    buttons.Children.Add(defaultsButton);
    System.Windows.Controls.DockPanel.SetDock(cancelButton, Dock.Right);
    System.Windows.Controls.DockPanel.SetDock(applyButton, Dock.Right);
    buttons.Children.Add(cancelButton);
    buttons.Children.Add(applyButton);
    root.Children.Add(buttons);
    root.Children.Add(new TextBlock
    {
      Text = "Yellow points in the view are the ones to place. Apply keeps the boundary, type and parameters; Ctrl+Z undoes it. More settings: Settings > Surface.",
      TextWrapping = TextWrapping.Wrap,
      FontSize = 11.5,
      Foreground = Brushes.DimGray,
      Margin = new Thickness(0, 10, 0, 0)
    });
    Content = root;
    // Lowered before the first refresh, so the handlers work from here on.
    updating = false;
    UpdateCustomVisibility();
    // Shows the request passed in; opening the dialog runs no recalculation.
    UpdateResult();
  }

  /// <summary>
  /// Shows the dialog modally over the given owner window and returns it; Applied tells whether
  /// it was closed with Apply, and Result, Terrain, Accuracy, Tolerance and PointCount hold the choices.
  /// </summary>
  public static SurfaceWindow OpenModal(nint owner, string elementName, SurfaceRequest request, FitSettings fitSettings, string accuracyChoice, Func<string, double, int, SurfaceRequest> recalculateSurface, Action<SurfaceRequest, bool> showSurfaceInView)
  {
    SurfaceWindow dialog = new(elementName, request, fitSettings, accuracyChoice, recalculateSurface, showSurfaceInView);
    // Sets the native owner handle, so CenterOwner and the modal blocking refer to the host window
    // given as a raw handle.
    new WindowInteropHelper(dialog) { Owner = owner };
    // Blocks until the dialog closes; the caller then reads Applied and the choice properties from
    // the returned instance.
    dialog.ShowDialog();
    return dialog;
  }

  private void UpdateCustomVisibility()
  {
    customPanel.Visibility = accuracy == "Custom" ? Visibility.Visible : Visibility.Collapsed;
  }

  // True while the tolerance or limit boxes differ from the current values.
  private bool BoxesChanged()
  {
    // Text that does not parse counts as changed, so leaving an invalid box still reaches
    // Recalculate and its warning. Example: stored tolerance 20 and box "20.0000001" differ by
    // 1e-7, which is under the 1e-6 margin, so this is not a change.
    return !LengthUnits.TryParseLength(toleranceBox.Text, out double value)
      || System.Math.Abs(value - Tolerance) > 0.000001
      || !int.TryParse(NormalizeCount(pointLimitBox.Text), out int count)
      || count != PointCount;
  }

  // The typed point count without spaces and digit grouping.
  private static string NormalizeCount(string text)
  {
    // Removes commas, dots and spaces after trimming, and treats null as empty: "1,500", "1.500"
    // and "1 500" all become "1500".
    return (text ?? "").Trim().Replace(",", "").Replace(".", "").Replace(" ", "");
  }

  // Recalculates from the two boxes, or shows a warning when either is out of range.
  private void Recalculate()
  {
    // The tolerance is checked first. On any failure the method returns before the count check and
    // before UpdateResult, so Result and the status keep their previous values.
    if (!LengthUnits.TryParseLength(toleranceBox.Text, out double value) || value < 1 || value > 1000)
    {
      errorText.Text = "⚠ Type a tolerance between " + LengthUnits.FormatLengthWithUnit(1) + " and " + LengthUnits.FormatLengthWithUnit(1000) + ".";
      errorText.Visibility = Visibility.Visible;
      return;
    }

    int count;
    if (!int.TryParse(NormalizeCount(pointLimitBox.Text), out count) || count < MinPointLimit || count > MaxPointLimit)
    {
      errorText.Text = $"⚠ Type a number of points between {MinPointLimit} and {MaxPointLimit}.";
      errorText.Visibility = Visibility.Visible;
      return;
    }

    PointCount = count;
    // Only Custom uses the typed count. Other accuracies take their budget from the preset and
    // settings, although the box value is still validated and stored. Example: Detailed with "100"
    // typed stores PointCount 100 but recalculates with the Detailed budget.
    int budget = accuracy == "Custom" ? count : DensityPresets.GetPointBudget(accuracy, settings);
    Log.Info($"Fast Surface: recalculate with preset {terrain}, accuracy {accuracy}, tolerance {value:0.#} mm, max {budget} points");
    try
    {
      // Shows a wait cursor during the call; finally resets it, including when an exception other
      // than UtilityException escapes.
      Cursor = Cursors.Wait;
      Result = recalculate(terrain, value, budget);
      // Stored only after the call succeeds, so after a failure BoxesChanged still sees the box as
      // different from the stored tolerance.
      Tolerance = value;
      errorText.Text = "";
      errorText.Visibility = Visibility.Collapsed;
      showSurface(Result, showGroundCheck.IsChecked == true);
    }
    catch (UtilityException ex)
    {
      // A UtilityException clears Result, which disables Apply; the message shows under the result
      // frame.
      Result = null;
      errorText.Text = "⚠ " + ex.Message;
      errorText.Visibility = Visibility.Visible;
      Log.Info(string.Concat("Fast Surface: recalculate: ", ex.Message));
    }
    finally
    {
      Cursor = null;
    }

    // Runs after both success and a handled failure, so the panel always matches Result.
    UpdateResult();
  }

  // More points: takes the count the fit would need as a Custom limit when it is within range,
  // else the Detailed accuracy, and recalculates.
  private void UseMorePoints()
  {
    if (result == null)
    {
      return;
    }

    // Uses the same test as the first More points offer in UpdateResult, so the action matches the
    // button's text. Example: MaxPoints 1000 and NeededPoints 3500 switch to Custom with 3500;
    // NeededPoints 30000 switches to Detailed.
    int needed = result.Fit.NeededPoints;
    updating = true;
    if (needed > result.MaxPoints && needed <= MaxPointLimit)
    {
      accuracy = "Custom";
      pointLimitBox.Text = needed.ToString(CultureInfo.InvariantCulture);
      // Resets the tolerance box to the last good tolerance, so stale typed text is not
      // recalculated.
      toleranceBox.Text = LengthUnits.FormatLength(Tolerance);
    }
    else
    {
      accuracy = "Detailed";
    }

    // Changed while updating is set, so OnAccuracyChanged does not recalculate here and
    // Recalculate runs once at the end.
    accuracyBox.SelectedIndex = accuracyNames.IndexOf(accuracy);
    updating = false;
    Log.Info("Fast Surface: panel: more points chosen (" + morePointsButton.Content?.ToString() + ")");
    UpdateCustomVisibility();
    Recalculate();
  }

  private void UpdateResult()
  {
    applyButton.IsEnabled = result != null;
    autoChoiceText.Text = result != null && terrain == "Auto" && result.AutoChoice != null && result.Label != null ? string.Format("Chose {0}: {1}.", TerrainPresets.GetTerrainLabel(result.Label), result.AutoChoice.Reason) : "";
    autoChoiceText.Visibility = autoChoiceText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    // Hidden unless one of the limit-reached branches below offers an option.
    morePointsButton.Visibility = Visibility.Collapsed;
    if (result == null)
    {
      statusDot.Foreground = ButtonStyles.WarningBrush;
      statusText.Text = "No result: change the terrain or the accuracy.";
      detailsText.Text = "";
      return;
    }

    // Converts the fit's maximum error from internal units to millimetres for display.
    double maxError = UnitConversion.FromInternalMillimeters(result.Fit.MaxError);
    statusDot.Foreground = result.Fit.LimitReached ? ButtonStyles.WarningBrush : OkBrush;
    // The count adds boundary corners and inside points, and Slope is shown as a percentage.
    // Example: Slope 0.83 reads "ground seen 83 %".
    statusText.Text = string.Format("{0:N0} points · within {1} · ground seen {2:0} %", result.Corners.Count + result.InsidePoints.Count, LengthUnits.FormatLengthWithUnit(RoundForDisplay(maxError)), result.Slope * 100);
    if (result.Fit.LimitReached)
    {
      int needed = result.Fit.NeededPoints;
      if (needed > result.MaxPoints && needed <= MaxPointLimit)
      {
        morePointsButton.Content = $"Use {needed:N0} points: within {LengthUnits.FormatLengthWithUnit(Tolerance)}";
        morePointsButton.Visibility = Visibility.Visible;
      }
      else if (result.MaxPoints < MaxPointLimit && result.Fit.DetailedPoints > result.MaxPoints && result.Fit.DetailedError > 0)
      {
        morePointsButton.Content = $"Use {result.Fit.DetailedPoints:N0} points (Detailed): within {LengthUnits.FormatLengthWithUnit(RoundForDisplay(UnitConversion.FromInternalMillimeters(result.Fit.DetailedError)))}";
        morePointsButton.Visibility = Visibility.Visible;
      }
    }

    // The ground share is guarded against zero points read. The surface line rounds to whole
    // units, while the status line uses RoundForDisplay.
    List<string> lines = new()
    {
      $"Points: {result.Corners.Count} on the boundary + {result.InsidePoints.Count} inside (yellow in the view), at most {result.MaxPoints:N0}.",
      $"Surface within {LengthUnits.FormatLengthWithUnit(System.Math.Round(maxError))} of the scanned ground everywhere (average {LengthUnits.FormatLengthWithUnit(System.Math.Round(UnitConversion.FromInternalMillimeters(result.Fit.AverageError)))}); tolerance {LengthUnits.FormatLengthWithUnit(Tolerance)}.",
      $"Scan: {result.Scan.TotalPoints:N0} points read, {(result.Scan.TotalPoints > 0 ? 100d * result.Scan.GroundPoints / result.Scan.TotalPoints : 0d):0}% taken as ground; {result.Scan.WideObjectCells:N0} grid cells of objects left out.",
      $"Ground seen on {result.Slope * 100:0}% of the area; the rest (under objects, scan shadows) is interpolated.",
      "Terrain: " + TerrainPresets.GetTerrainDescription(terrain, settings, result).Replace("\n", " ")
    };
    if ((result.Scan.WideObjectCount > 0) || (result.Scan.Steps.Count > 0))
    {
      lines.Add($"Found: {result.Scan.WideObjectCount} wide object(s) standing 2 m or more above the ground (left out); {result.Scan.Steps.Count} step(s) in the ground (kerbs, walls: a point each side of the edge).");
    }

    if (result.Fit.LimitReached)
    {
      // A non-positive NeededPoints means no count up to RangeTop met the tolerance, so the advice
      // names RangeTop instead.
      string advice = result.Fit.NeededPoints > 0 ? $"about {result.Fit.NeededPoints:N0} points would meet the tolerance" : $"more than {result.Fit.RangeTop:N0} points would be needed for the tolerance";
      if (result.Fit.DetailedPoints > result.MaxPoints && result.Fit.DetailedError > 0)
      {
        advice += $"; with {result.Fit.DetailedPoints:N0} points the surface reaches {LengthUnits.FormatLengthWithUnit(RoundForDisplay(UnitConversion.FromInternalMillimeters(result.Fit.DetailedError)))}";
      }

      lines.Add($"⚠ The point limit ({result.MaxPoints:N0}) was reached before the tolerance: {advice}.");
    }

    // Warns when ground was seen on less than half of the area.
    if (result.Slope < 0.5)
    {
      lines.Add("⚠ Less than half of the area shows ground: check the result against the scan.");
    }

    detailsText.Text = string.Join("\n", lines);
    // The header gets a warning mark when any detail line starts with the warning sign.
    detailsExpander.Header = lines.Exists(line => line.StartsWith("⚠")) ? "Details  ⚠" : "Details";
    // Writes the panel to the log with the warning sign spelled as a word.
    Log.Info("Fast Surface: panel: " + statusText.Text + " | " + string.Join(" | ", lines).Replace("⚠", "warning:"));
  }

  // Rounds a length for display: whole units below 100, else up to two significant digits.
  private static double RoundForDisplay(double value)
  {
    // Below 100 the value is rounded to whole units and clamped at 0; Math.Round rounds halves to
    // even. From 100 up it keeps two significant digits and always rounds up. Example: 347 gives
    // step 10 and 350; 1234 gives step 100 and 1300.
    if (value < 100)
    {
      return System.Math.Round(System.Math.Max(0, value));
    }

    double step = System.Math.Pow(10, System.Math.Max(0, System.Math.Floor(System.Math.Log10(value)) - 1));
    return System.Math.Ceiling(value / step) * step;
  }

  private static TextBlock CreateLabel(string text)
  {
    return new()
    {
      Text = text,
      FontWeight = FontWeights.SemiBold,
      Foreground = ButtonStyles.TextBrush,
      VerticalAlignment = VerticalAlignment.Center
    };
  }

  private static void Place(Grid grid, UIElement element, int column, int row)
  {
    Grid.SetColumn(element, column);
    Grid.SetRow(element, row);
    grid.Children.Add(element);
  }

  private static Brush CreateFrozenBrush(Color color)
  {
    SolidColorBrush brush = new(color);
    // A frozen brush cannot change and can be used from any thread; OkBrush is one static instance
    // shared by every dialog.
    brush.Freeze();
    return brush;
  }

  private static readonly Brush OkBrush = CreateFrozenBrush(Color.FromRgb(30, 142, 62));

  // A change of terrain recalculates.
  private void OnTerrainChanged(object sender, SelectionChangedEventArgs e)
  {
    // Also ignores the -1 index a cleared selection reports.
    if (updating || (terrainBox.SelectedIndex < 0))
    {
      return;
    }

    terrain = terrainNames[terrainBox.SelectedIndex];
    Recalculate();
  }

  // An accuracy change shows or hides the custom boxes and recalculates.
  private void OnAccuracyChanged(object sender, SelectionChangedEventArgs e)
  {
    if (updating || (accuracyBox.SelectedIndex < 0))
    {
      return;
    }

    accuracy = accuracyNames[accuracyBox.SelectedIndex];
    UpdateCustomVisibility();
    Recalculate();
  }

  // Enter in one of the boxes recalculates.
  private void OnBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    // Marks Enter handled so the key stops routing further up the tree.
    if (e.Key == Key.Enter)
    {
      e.Handled = true;
      Recalculate();
    }
  }

  private void OnBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
  {
    // Skips a recalculation when focus leaves a box whose text still matches the stored values,
    // for example when tabbing through.
    if (!updating && BoxesChanged())
    {
      Recalculate();
    }
  }

  private void OnMorePointsClick(object sender, RoutedEventArgs e)
  {
    UseMorePoints();
  }

  private void OnShowGroundChecked(object sender, RoutedEventArgs e)
  {
    showSurface(Result, true);
  }

  private void OnShowGroundUnchecked(object sender, RoutedEventArgs e)
  {
    showSurface(Result, false);
  }

  // Back to the defaults, then recalculate.
  private void OnDefaultsClick(object sender, RoutedEventArgs e)
  {
    // Selections change under updating, so a single Recalculate runs at the end; it reads the
    // point limit box as it is.
    updating = true;
    toleranceBox.Text = LengthUnits.FormatLength(20d);
    terrain = "Auto";
    accuracy = "Auto";
    terrainBox.SelectedIndex = terrainNames.IndexOf(terrain);
    accuracyBox.SelectedIndex = accuracyNames.IndexOf(accuracy);
    updating = false;
    UpdateCustomVisibility();
    Recalculate();
  }

  private void OnApplyClick(object sender, RoutedEventArgs e)
  {
    Applied = true;
    // Setting DialogResult closes the window and lets ShowDialog in OpenModal return.
    DialogResult = true;
  }
}
