/*
 * Collects a family name, a category and a keep-or-delete choice for an in-place element in a
 * modal WPF window. Show builds the window, sets the native parent handle as its owner, and
 * returns the window only when ShowDialog reports true, otherwise null. The constructor lays out
 * labeled rows and hands Fields to the button row. Fields checks the input and copies it into
 * FamilyName, SelectedFamily and DeleteInPlace only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DoorGeometry;

namespace Framing
{
    /// <summary>
    /// Dialog that asks for a family name, its category and whether the
    /// in-place element is kept or deleted.
    /// </summary>
    public sealed class FamilyDialog : Window
    {
        private readonly TextBox _name;
        private readonly ComboBox _category;
        private readonly RadioButton _delete;
        /// <summary>
        /// Caller-supplied check that gets the trimmed name after the built-in checks pass; it
        /// returns an error message, or null to accept the name.
        /// </summary>
        private readonly Func<string, string> _validate;

        /// <summary>The requested family name.</summary>
        public string FamilyName { get; private set; }

        /// <summary>The chosen category.</summary>
        public CategoryOption SelectedFamily { get; private set; }

        /// <summary>True when <b>Delete</b> was chosen.</summary>
        public bool DeleteInPlace { get; private set; }

        private FamilyDialog(string title, string hint, string defaultName,
                           IList<CategoryOption> categories, CategoryOption? preferred,
                           bool deleteInPlace, Func<string, string> validate)
        {
            _validate = validate;
            DialogHelpers.ConfigureDialogWindow(this, title, 400);
            Background = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;

            var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
            if (!string.IsNullOrEmpty(hint))
                panel.Children.Add(new TextBlock
                {
                    Text = hint, TextWrapping = TextWrapping.Wrap,
                    Foreground = ButtonStyles.WarningBrush,
                    Margin = new Thickness(0, 0, 0, 10),
                });
            _name = new TextBox { Text = defaultName, Height = 28,
                                  VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Family name", _name));
            _category = new ComboBox
            {
                ItemsSource = categories.ToList(), Height = 28,
                Margin = new Thickness(0, 6, 0, 0), IsTextSearchEnabled = true,
            };
            // Type-ahead matches on CategoryOption.Name rather than on the item's ToString text.
            TextSearch.SetTextPath(_category, nameof(CategoryOption.Name));
            // When preferred is null or is not among the categories, nothing is selected, so
            // Fields rejects the input with "Choose a category."
            _category.SelectedItem = preferred;
            panel.Children.Add(DialogHelpers.CreateLabeledRow("Category", _category));
            var inPlace = new StackPanel { Orientation = Orientation.Horizontal,
                                           Margin = new Thickness(0, 8, 0, 0) };
            // Both buttons share one GroupName, so checking one clears the other. Only _delete is
            // kept as a field because its state alone decides DeleteInPlace.
            var keep = new RadioButton { Content = "Keep", GroupName = "inPlace",
                                      IsChecked = !deleteInPlace,
                                      Margin = new Thickness(0, 0, 22, 0) };
            _delete = new RadioButton { Content = "Delete", GroupName = "inPlace",
                                        IsChecked = deleteInPlace };
            inPlace.Children.Add(keep);
            inPlace.Children.Add(_delete);
            panel.Children.Add(DialogHelpers.CreateLabeledRow("In-place element", inPlace));
            panel.Children.Add(DialogHelpers.CreateDialogButtons(this, "OK", this.Fields));
            Content = panel;
            // On load, focus and select the default name so typing replaces it.
            Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
        }

        /// <summary>
        /// Shows the dialog owned by the given window; returns null when cancelled.
        /// </summary>
        public static FamilyDialog Show(nint parent, string title, string hint,
            string defaultName, IList<CategoryOption> categories, CategoryOption? preferred,
            bool deleteInPlace, Func<string, string> validate)
        {
            var window = new FamilyDialog(title, hint, defaultName, categories, preferred,
                                        deleteInPlace, validate);
            // The parent is a native window handle rather than a WPF Window, so ownership goes
            // through WindowInteropHelper.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = parent;
            return window.ShowDialog() == true ? window : null;
        }

        private bool Fields()
        {
            // Trimming first means "  Door  " is stored as "Door", and a name of only spaces
            // counts as empty.
            var name = _name.Text.Trim();
            // The first failing check wins, in this order: empty name, invalid file-name
            // characters, no category, then the caller's check. For example, "A/B" stops at the
            // character check, so _validate is never called for it.
            var error = name.Length == 0 ? "Type a family name."
                : name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0
                    ? "The name cannot contain \\ / : * ? \" < > |"
                : _category.SelectedItem is null
                    ? "Choose a category."
                : _validate(name);
            if (error is not null)
            {
                MessageBox.Show(this, error, Title);
                // The name box gets focus back, and returning false leaves the result properties
                // unchanged.
                _name.Focus();
                return false;
            }
            FamilyName = name;
            SelectedFamily = (CategoryOption)_category.SelectedItem;
            // IsChecked is a bool?, so comparing it with true treats null as Keep.
            DeleteInPlace = _delete.IsChecked == true;
            return true;
        }
    }
}
