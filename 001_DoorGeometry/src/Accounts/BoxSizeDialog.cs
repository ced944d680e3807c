/*
 * Collects a box family, its family options and three box dimensions from the user, then exposes
 * the outcome through public getters that the caller reads after the dialog closes. The OK button
 * is handled by FamilyContext. It asks the options panel to validate the chosen family and then
 * parses the width, depth and height text boxes. Only when all three pass does it store the
 * converted sizes, the options and the Apply choice, and close the dialog. SizeChangeCheck
 * compares the entered sizes with the initial ones to decide the ready flag. Static helpers draw a
 * small oblique box preview with its W, D and H labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace Accounts;

/// <summary>
/// Dialog where the user picks a box family and enters its width, depth and height.
/// </summary>
public sealed partial class BoxSizeDialog : Window
{
    private readonly ComboBox familyCombo;
    private readonly FamilyOptionsPanel optionsPanel;
    private readonly TextBlock errorText;
    /// <summary>
    /// The three size boxes, in the order width, depth and height; index 0, 1 and 2 map to
    /// GetWidth, GetDepth and GetHeight in OnOkClicked. Each box's Tag is compared with its Text to
    /// tell whether the user edited it.
    /// </summary>
    private readonly TextBox[] sizeBoxes;
    /// <summary>
    /// Parallel to sizeBoxes and in the same units the boxes are parsed in; an unedited box reuses
    /// its entry here instead of reparsing its formatted text.
    /// </summary>
    private readonly Double[] initialSizes;
    private TormeTia.Revit.Views.BoxDialogChoice choice;
    private global::Framing.CategoryDescriptor selectedFamily;
    private FamilyOptions settings;
    private bool isReady;
    private double boxWidth;
    private double boxDepth;
    private double boxHeight;
    /// <summary>
    /// Public getters with private setters: the results are written only by the OK and Cancel
    /// handlers, so the caller reads them once the dialog has closed.
    /// </summary>
    public TormeTia.Revit.Views.BoxDialogChoice GetChoice() => choice;
    private void SetChoice(TormeTia.Revit.Views.BoxDialogChoice value) => choice = value;

    public global::Framing.CategoryDescriptor GetSelectedFamily() => selectedFamily;
    private void SetSelectedFamily(global::Framing.CategoryDescriptor value) => selectedFamily = value;

    public FamilyOptions GetSettings() => settings;
    private void SetSettings(FamilyOptions value) => settings = value;

    public Boolean GetIsReady() => isReady;
    private void SetIsReady(Boolean value) => isReady = value;

    public Double GetWidth() => boxWidth;
    private void SetWidth(Double value) => boxWidth = value;

    public Double GetDepth() => boxDepth;
    private void SetDepth(Double value) => boxDepth = value;

    public Double GetHeight() => boxHeight;
    private void SetHeight(Double value) => boxHeight = value;

    /// <summary>Builds a small oblique drawing of the box with its W, D and H labels.</summary>
    private static FrameworkElement CreateBoxPreview(Double width, Double depth, Double height)
    {
        // Depth is drawn at half length along a 30 degree diagonal, where 0.866 and 0.5 are cos
        // 30° and sin 30°. The spans are therefore the drawing's full extent in model units.
        Double spanX = width + depth * 0.5 * 0.866;
        Double spanY = height + depth * 0.5 * 0.5;
        // Fits the drawing into 332 by 142 units and keeps the aspect ratio; Math.Max guards
        // against dividing by zero when a size is 0. Example: W 800, D 600, H 2000 gives spanX
        // 1059.8, spanY 2150 and scale min(0.313, 0.066) = 0.066, so height is the limiting side.
        Double scale = Math.Min(332.0 / Math.Max(spanX, 1.0), 142.0 / Math.Max(spanY, 1.0));
        Double frontWidth = width * scale;
        Double frontHeight = height * scale;
        Double offsetX = depth * 0.5 * 0.866 * scale;
        Double offsetY = depth * 0.5 * 0.5 * scale;
        // Centres the front face plus its depth offset horizontally in the 440 wide canvas. With
        // the example above, (440 - (52.8 + 17.2)) / 2 gives about 185.
        Double left = (440.0 - (frontWidth + offsetX)) / 2.0;
        // Fixed baseline that leaves room below the front face for the width label.
        Double bottom = 176.0;

        Point bottomLeft = new Point(left, bottom);
        Point bottomRight = new Point(left + frontWidth, bottom);
        Point topRight = new Point(left + frontWidth, bottom - frontHeight);
        Point topLeft = new Point(left, bottom - frontHeight);
        Vector depthOffset = new Vector(offsetX, -offsetY);
        Canvas canvas = new Canvas
        {
            Width = 440.0,
            Height = 210.0,
            Margin = new Thickness(0, 0, 0, 6)
        };
        Brush outline = new SolidColorBrush(Color.FromRgb(84, 110, 122));
        // The top and right faces are added before the front face so the front is drawn last and
        // covers their shared edges.
        canvas.Children.Add(CreateFace(new[] { topLeft, topRight, topRight + depthOffset, topLeft + depthOffset }, Color.FromRgb(236, 239, 241), outline));
        canvas.Children.Add(CreateFace(new[] { bottomRight, bottomRight + depthOffset, topRight + depthOffset, topRight }, Color.FromRgb(207, 216, 220), outline));
        canvas.Children.Add(CreateFace(new[] { bottomLeft, bottomRight, topRight, topLeft }, Color.FromRgb(255, 224, 178), outline));
        AddLabel(canvas, "FRONT", new Point((bottomLeft.X + bottomRight.X) / 2.0, (bottomLeft.Y + topLeft.Y) / 2.0),
             Color.FromRgb(191, 106, 0), 11.0, false);
        AddLabel(canvas, "W " + global::WindowGeometry.LengthUnits.FormatLength(Math.Round(width)), new Point((bottomLeft.X + bottomRight.X) / 2.0, bottomLeft.Y + 14.0),
             Color.FromRgb(31, 41, 55), 13.0, true);
        AddLabel(canvas, "H " + global::WindowGeometry.LengthUnits.FormatLength(Math.Round(height)), new Point(bottomLeft.X - 30.0, (bottomLeft.Y + topLeft.Y) / 2.0),
             Color.FromRgb(31, 41, 55), 13.0, true);
        // Anchors the depth label halfway along the receding bottom-right edge, then shifts it
        // right so it clears the side face.
        Point depthLabelAnchor = bottomRight + depthOffset * 0.5;
        AddLabel(canvas, "D " + global::WindowGeometry.LengthUnits.FormatLength(Math.Round(depth)), new Point(depthLabelAnchor.X + 30.0, depthLabelAnchor.Y + 4.0),
             Color.FromRgb(31, 41, 55), 13.0, true);
        return new Border
        {
            Child = canvas,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }
    /// <summary>Creates one flat quad used by the mini 3D box preview.</summary>
    private static Polygon CreateFace(Point[] points, Color fill, Brush stroke)
    {
        return new Polygon
        {
            Points = new PointCollection(points),
            Fill = new SolidColorBrush(fill),
            Stroke = stroke,
            StrokeThickness = 1.2,
            StrokeLineJoin = PenLineJoin.Round
        };
    }
    /// <summary>Adds a centered text label to the mini 3D box preview canvas.</summary>
    private static void AddLabel(Canvas canvas, String text, Point center, Color color, Double fontSize, Boolean bold)
    {
        TextBlock label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(color)
        };
        // Measuring with unlimited space fills DesiredSize before layout, so the label can be
        // centred on the given point rather than placed by its top-left corner.
        label.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
        Canvas.SetLeft(label, center.X - label.DesiredSize.Width / 2.0);
        Canvas.SetTop(label, center.Y - label.DesiredSize.Height / 2.0);
        canvas.Children.Add(label);
    }
    /// <summary>Converts feet into millimeters for display in the add-in.</summary>
    private static Double ToMillimeters(Double feet) => global::App.Commands.UnitConversion.FromInternalMillimeters(feet);

    [Serializable]
    private sealed class PredicateCache
    {
        public static Func<Boolean, Boolean> NotPredicate;
        public static Func<global::Framing.CategoryDescriptor, Boolean> BoxNamePredicate;
        public static Func<Boolean, Boolean> IdentityPredicate;
        public static readonly PredicateCache Instance = new PredicateCache();
        internal Boolean Negate(Boolean value) => !value;

        /// <summary>
        /// Matches a family whose name is "Box" in any letter case.
        /// </summary>
        internal Boolean IsBoxFamily(global::Framing.CategoryDescriptor family) => String.Equals(family.GetName(),
                                                                 "Box",
                                                                 StringComparison.OrdinalIgnoreCase);

        internal Boolean Identity(Boolean value) => value;
    }

    private sealed partial class ItemFilter
    {
        public String[] labels;
        public Boolean[] source;
        public ItemFilter()
        {
        }
        /// <summary>
        /// True when the parallel source flag at the same index is false; labels and source must be
        /// the same length.
        /// </summary>
        internal Boolean IsItemAllowed(Int32 index) => !source[index];
        internal String GetLabel(Int32 index) => labels[index];
    }
    /// <summary>
    /// Holds the dialog, document and fit settings that the event handlers and family queries need.
    /// </summary>
    private sealed class FamilyContext
    {
        public global::Framing.CategoryDescriptor family;
        public TormeTia.Revit.Infrastructure.FitSettings fitSettings;
        public BoxSizeDialog owner;
        public Autodesk.Revit.DB.Document document;
        /// <summary>
        /// Compares by default name and never matches while no family is set.
        /// </summary>
        internal Boolean MatchesSelectedFamily(global::Framing.CategoryDescriptor item) => family != null && item.GetDefaultName() == family.GetDefaultName();
        internal Boolean MatchesLastBoxFamily(global::Framing.CategoryDescriptor item) => item.GetName() == fitSettings.LastBoxFamilyName;
        internal global::Framing.CategoryDescriptor GetSelectedFamilyItem() => owner.familyCombo.SelectedItem as global::Framing.CategoryDescriptor;
        internal IList<global::DoorGeometry.CategoryOption> GetFamilyTypes(global::Framing.CategoryDescriptor item) => global::Framing.FamilyLoader.GetFamilyTypes(document, item);
        /// <summary>
        /// Returns the family's category name. It returns "?" when the family exists but has no
        /// category, and null when no family with that name is found.
        /// </summary>
        internal String GetFamilyCategory(String name)
        {
            String category = global::Framing.FamilyLoader.FindFamilyByName(document, name)?.FamilyCategory?.Name;

            return category == null ? (global::Framing.FamilyLoader.FindFamilyByName(document, name) != null ? "?" : null) : category;
        }
        internal void OnFamilySelectionChanged(Object sender, SelectionChangedEventArgs e) => owner.optionsPanel.Refresh();
        internal void OnOkClicked(Object sender, RoutedEventArgs e)
        {
            SizeChangeCheck check = new SizeChangeCheck();
            check.context = this;
            // ValidateFamily returns null and an optional message when the selection is not
            // usable; a null message falls back to "Choose a family.".
            owner.SetSelectedFamily(owner.optionsPanel.ValidateFamily(owner.familyCombo.SelectedItem as global::Framing.CategoryDescriptor, out String error));

            if (owner.GetSelectedFamily() == null)
            {
                owner.errorText.Text = error ?? "Choose a family.";
                owner.errorText.Visibility = Visibility.Visible;
            }

            else
            {
                // The options are stored before the sizes are checked, so they stay set even when
                // a size error keeps the dialog open.
                owner.SetSettings(owner.optionsPanel.GetOptions());
                check.sizes = new Double[3];

                for (Int32 i = 0; i < 3; i++)
                {
                    // An unchanged box keeps the exact initial value, so rounding in the displayed
                    // text cannot alter it.
                    if ((String)owner.sizeBoxes[i].Tag == owner.sizeBoxes[i].Text)
                        check.sizes[i] = owner.initialSizes[i];
                    else if (!global::WindowGeometry.LengthUnits.TryParseLength(owner.sizeBoxes[i].Text, out check.sizes[i]) || check.sizes[i] < 20.0)
                    {
                        owner.errorText.Text = ("W, D and H are " + global::WindowGeometry.LengthUnits.UnitDescription()) + ", 20 mm (3/4\") or more.";
                        owner.errorText.Visibility = Visibility.Visible;
                        return;
                    }
                }

                // The ready flag is true only if at least one of the three sizes differs from its
                // initial value by more than 0.05.
                owner.SetIsReady(Enumerable.Any(Enumerable.Range(0, 3), new Func<Int32, Boolean>(check.IsSizeChanged)));
                owner.SetWidth(global::App.Commands.UnitConversion.ToInternalMillimeters(check.sizes[0]));
                owner.SetDepth(global::App.Commands.UnitConversion.ToInternalMillimeters(check.sizes[1]));
                owner.SetHeight(global::App.Commands.UnitConversion.ToInternalMillimeters(check.sizes[2]));
                owner.SetChoice(TormeTia.Revit.Views.BoxDialogChoice.Apply);
                // Setting DialogResult closes the modal dialog; the choice set just above is what
                // tells Apply from Cancel.
                owner.DialogResult = true;
            }
        }
        internal void OnCancelClicked(Object sender, RoutedEventArgs e)
        {
            owner.SetChoice(TormeTia.Revit.Views.BoxDialogChoice.Cancel);
            // Cancel also closes with a true result, so callers must read GetChoice rather than
            // the result to tell it apart from Apply.
            owner.DialogResult = true;
        }
        internal void OnKeyDown(Object sender, KeyEventArgs e)
        {
            // Escape closes with a false result and leaves the choice at whatever it held before.
            if (e.Key == Key.Escape) owner.DialogResult = false;
        }
    }
    private sealed class FocusHandler
    {
        public Button button;
        public FamilyContext context;
        internal void OnLoadedFocus(Object sender, RoutedEventArgs e) => button.Focus();
    }
    private sealed class SizeChangeCheck
    {
        public Double[] sizes;
        public FamilyContext context;
        /// <summary>
        /// Example: an initial 800 and an entered 800.04 differ by 0.04, so the size counts as
        /// unchanged.
        /// </summary>
        internal Boolean IsSizeChanged(Int32 index) => System.Math.Abs(sizes[index] - context.owner.initialSizes[index]) > 0.05;
    }
}
