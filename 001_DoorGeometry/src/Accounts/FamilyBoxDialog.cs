/*
 * A modal WPF window that lets the user pick a family and type for a cylindrical box and edit its
 * diameter (D) and height (H), with a scaled drawing of the cylinder. The nested DialogHandlers
 * object holds the state its event handlers share: the dialog, the Revit document, the fit
 * settings and a previously chosen family. On OK it validates the family through the options
 * panel, then parses and range-checks the sizes before storing the results in the public
 * properties and closing. The caller reads Choice, SelectedFamily, SelectedType, SizeChanged,
 * Width and Height after the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Views;
using Framing;
using WindowGeometry;
using Document = Autodesk.Revit.DB.Document;
namespace Accounts
{
    public sealed partial class FamilyBoxDialog : Window
    {
        private readonly ComboBox familyCombo;
        private readonly FamilyOptionsPanel optionsPanel;
        private readonly TextBlock errorText;
        private readonly TextBox diameterBox;
        private readonly TextBox heightBox;
        /// <summary>
        /// Diameter at index 0 and height at index 1, in millimetres; OK falls back to these values
        /// when a box's text is left unedited.
        /// </summary>
        private readonly double[] initialSizes;
        /// <summary>
        /// Apply after a valid OK, Cancel after the alternate button; both close with DialogResult
        /// true, so callers must check this value rather than the result alone.
        /// </summary>
        public BoxDialogChoice Choice { get; private set; }
        public CategoryDescriptor SelectedFamily { get; private set; }
        public FamilyOptions SelectedType { get; private set; }
        /// <summary>
        /// Hides the inherited Window member; true only when D or H moved more than 0.05 from the
        /// initial sizes.
        /// </summary>
        public new bool SizeChanged { get; private set; }
        /// <summary>
        /// Hides Window.Width and holds the diameter in internal units, not the window's pixel
        /// width.
        /// </summary>
        public new double Width { get; private set; }
        /// <summary>
        /// Hides Window.Height and holds the box height in internal units.
        /// </summary>
        public new double Height { get; private set; }
        private void ShowError(string message)
        {
            this.errorText.Text = message;
            this.errorText.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Fits the cylinder into a 400 by 190 canvas, with the top ellipse 0.3 times as tall as it
        /// is wide.
        /// </summary>
        private static FrameworkElement BuildPreview(double diameter, double height)
        {
            double scale;
            double width;
            double ellipseHeight;
            double bodyHeight;
            double left;
            double top;
            Brush stroke;
            Canvas canvas;
            UIElementCollection bodyChildren;
            Rectangle body;
            UIElementCollection bottomChildren;
            Ellipse bottomEllipse;
            UIElementCollection leftEdgeChildren;
            UIElementCollection rightEdgeChildren;
            UIElementCollection topChildren;
            Ellipse topEllipse;
            // The smaller of the two ratios wins, so the width fits 280 and body plus ellipse fit
            // 130; Max(...,1) avoids dividing by zero. For D 200 and H 300 the ratios are 1.4 and
            // 130/360≈0.361, so scale≈0.361, width≈72.2, ellipseHeight≈21.7, bodyHeight≈108.3,
            // left≈163.9 and top=30.
            scale = Math.Min(280 / Math.Max(diameter, 1), 130 / Math.Max(height + 0.3 * diameter, 1));
            width = diameter * scale;
            ellipseHeight = width * 0.3;
            bodyHeight = height * scale;
            left = (400 - width) / 2;
            top = (190 - bodyHeight - ellipseHeight) / 2;
            stroke = new SolidColorBrush(Color.FromRgb(84, 110, 122));
            canvas = new Canvas();
            canvas.Width = 400;
            canvas.Height = 190;
            canvas.Margin = new Thickness(0, 0, 0, 6);
            // Children are added in drawing order, so each later shape paints over the earlier
            // ones.
            bodyChildren = canvas.Children;
            body = new Rectangle();
            body.Width = width;
            body.Height = bodyHeight;
            body.Fill = new SolidColorBrush(Color.FromRgb(207, 216, 220));
            // The body starts at the top ellipse's centre line so the top cap overlaps its upper
            // edge.
            bodyChildren.Add(PlaceAt(body, left, top + ellipseHeight / 2));
            bottomChildren = canvas.Children;
            bottomEllipse = new Ellipse();
            bottomEllipse.Width = width;
            bottomEllipse.Height = ellipseHeight;
            bottomEllipse.Fill = new SolidColorBrush(Color.FromRgb(207, 216, 220));
            bottomEllipse.Stroke = stroke;
            bottomEllipse.StrokeThickness = 1.2;
            // The bottom ellipse's centre sits on the body's lower edge, and its matching fill
            // blends with the body.
            bottomChildren.Add(PlaceAt(bottomEllipse, left, top + bodyHeight));
            leftEdgeChildren = canvas.Children;
            Line leftEdge = new Line();
            // The side lines run from the top cap's centre to the bottom cap's centre, outlining
            // the body.
            leftEdge.X1 = left;
            leftEdge.Y1 = top + ellipseHeight / 2;
            leftEdge.X2 = left;
            leftEdge.Y2 = top + bodyHeight + ellipseHeight / 2;
            leftEdge.Stroke = stroke;
            leftEdge.StrokeThickness = 1.2;
            leftEdgeChildren.Add(leftEdge);
            rightEdgeChildren = canvas.Children;
            Line rightEdge = new Line();
            rightEdge.X1 = left + width;
            rightEdge.Y1 = top + ellipseHeight / 2;
            rightEdge.X2 = left + width;
            rightEdge.Y2 = top + bodyHeight + ellipseHeight / 2;
            rightEdge.Stroke = stroke;
            rightEdge.StrokeThickness = 1.2;
            rightEdgeChildren.Add(rightEdge);
            topChildren = canvas.Children;
            topEllipse = new Ellipse();
            topEllipse.Width = width;
            topEllipse.Height = ellipseHeight;
            topEllipse.Fill = new SolidColorBrush(Color.FromRgb(255, 224, 178));
            topEllipse.Stroke = stroke;
            topEllipse.StrokeThickness = 1.2;
            // Added after the body and edges, so the top cap is drawn above them.
            topChildren.Add(PlaceAt(topEllipse, left, top));
            AddLabel(canvas, string.Concat("D ", LengthUnits.FormatLength(Math.Round(diameter))), new Point(left + width / 2, top + ellipseHeight / 2));
            // The height label sits 34 pixels right of the body, at its vertical middle.
            AddLabel(canvas, string.Concat("H ", LengthUnits.FormatLength(Math.Round(height))), new Point(left + width + 34, top + ellipseHeight / 2 + bodyHeight / 2));
            Border border = new Border();
            border.Child = canvas;
            border.HorizontalAlignment = HorizontalAlignment.Center;
            return border;
        }
        private static UIElement PlaceAt(FrameworkElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            return element;
        }
        private static void AddLabel(Canvas canvas, string text, Point center)
        {
            TextBlock textBlock = new TextBlock()
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55))
            };
            // Measuring with unlimited space fills DesiredSize before layout, so the label can be
            // centred on the point.
            textBlock.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            Canvas.SetLeft(textBlock, center.X - textBlock.DesiredSize.Width / 2);
            Canvas.SetTop(textBlock, center.Y - textBlock.DesiredSize.Height / 2);
            canvas.Children.Add(textBlock);
        }
        private static TextBox CreateSizeBox(double value)
        {
            string str = LengthUnits.FormatLength(value);
            TextBox textBox = new TextBox()
            {
                Width = (LengthUnits.IsImperial(null) ? 84 : 64),
                Height = 26,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = str,
                Tag = str
            };
            return textBox;
        }
        private static double ToMillimeters(double value)
        {
            return UnitConversion.FromInternalMillimeters(value);
        }
        private sealed class DialogHandlers
        {
            public CategoryDescriptor PreviousFamily;
            public FitSettings Settings;
            public FamilyBoxDialog Dialog;
            public Document Document;
            internal bool MatchesSelectedFamily(CategoryDescriptor family)
            {
                // With no previous family there is nothing to match.
                if (this.PreviousFamily == null)
                {
                    return false;
                }
                // Families match by default name, not by object identity.
                return family.GetDefaultName() == this.PreviousFamily.GetDefaultName();
            }
            internal bool IsLastCylBoxFamily(CategoryDescriptor family)
            {
                return family.GetName() == this.Settings.LastCylBoxFamilyName;
            }
            internal CategoryDescriptor GetSelectedFamily()
            {
                return this.Dialog.familyCombo.SelectedItem as CategoryDescriptor;
            }
            internal IList<CategoryOption> GetFamilyTypes(CategoryDescriptor family)
            {
                return FamilyLoader.GetFamilyTypes(this.Document, family);
            }
            internal string GetCategoryName(string familyName)
            {
                string name;
                // Null when the family cannot be found or has no category.
                name = FamilyLoader.FindFamilyByName(this.Document, familyName)?.FamilyCategory?.Name;
                // Returns null when no family is found, and "?" when a family exists but its
                // category name is missing.
                return name ?? (FamilyLoader.FindFamilyByName(this.Document, familyName) == null ? null : "?");
            }
            internal void OnFamilySelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                this.Dialog.optionsPanel.Refresh();
            }
            internal void OnOkClicked(object sender, RoutedEventArgs e)
            {
                string str;
                // The options panel decides whether the selected item is acceptable and may return
                // an error message in str.
                this.Dialog.SelectedFamily = this.Dialog.optionsPanel.ValidateFamily(this.Dialog.familyCombo.SelectedItem as CategoryDescriptor, out str);
                if (this.Dialog.SelectedFamily == null)
                {
                    this.Dialog.ShowError(str ?? "Choose a family.");
                    return;
                }
                this.Dialog.SelectedType = this.Dialog.optionsPanel.GetOptions();
                double diameter = this.Dialog.initialSizes[0];
                double height = this.Dialog.initialSizes[1];
                // A box is only parsed when its text differs from its Tag, so unedited values keep
                // the exact initial size instead of a rounded reparse. A parse failure, or either
                // value below 20, shows the error and keeps the dialog open.
                if ((string)this.Dialog.diameterBox.Tag != this.Dialog.diameterBox.Text && !LengthUnits.TryParseLength(this.Dialog.diameterBox.Text, out diameter) || (string)this.Dialog.heightBox.Tag != this.Dialog.heightBox.Text && !LengthUnits.TryParseLength(this.Dialog.heightBox.Text, out height) || diameter < 20 || height < 20)
                {
                    this.Dialog.ShowError(String.Concat("D and H are ", LengthUnits.UnitDescription(), ", 20 mm (3/4\") or more."));
                    return;
                }
                // Differences within 0.05 count as unchanged, absorbing rounding from display
                // formatting.
                this.Dialog.SizeChanged = Math.Abs(diameter - this.Dialog.initialSizes[0]) > 0.05 || Math.Abs(height - this.Dialog.initialSizes[1]) > 0.05;
                // The validated millimetre values are stored in internal units.
                this.Dialog.Width = UnitConversion.ToInternalMillimeters(diameter);
                this.Dialog.Height = UnitConversion.ToInternalMillimeters(height);
                this.Dialog.Choice = BoxDialogChoice.Apply;
                // Setting DialogResult closes the modal window.
                this.Dialog.DialogResult = new bool?(true);
            }
            internal void OnAlternateClicked(object sender, RoutedEventArgs e)
            {
                this.Dialog.Choice = BoxDialogChoice.Cancel;
                this.Dialog.DialogResult = new bool?(true);
            }
            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    // Escape closes with DialogResult false and leaves Choice unset.
                    this.Dialog.DialogResult = new bool?(false);
                }
            }
        }
        private sealed class FocusHandlers
        {
            public Button FocusButton;
            internal void OnLoadedFocus(object sender, RoutedEventArgs e)
            {
                // Runs when the window has loaded, so the button can take keyboard focus.
                this.FocusButton.Focus();
            }
        }
    }
}
