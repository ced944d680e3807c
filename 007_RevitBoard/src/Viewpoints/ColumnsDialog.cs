/*
 * Builds a modal window in code around a DataGrid bound to copies of the table's column
 * definitions. All grid edits and added columns change only those copies. When OK closes the
 * dialog, the copies replace the table's columns; Cancel returns false and leaves the table as it
 * was.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    /// Edits a table's columns: which are shown, their titles and widths, and the table's own columns
    /// (key, kind, choices). The table changes only when OK is pressed.
    /// </summary>
    public static class ColumnsDialog
    {
        public static bool Edit(Window owner, TableDef table)
        {
            // Each column is copied, so edits made before Cancel never reach the table.
            var columns = table.Columns.Select(c => new ColumnDef { Key = c.Key, Kind = c.Kind, Title = c.Title, Width = c.Width,
                Visible = c.Visible, Own = c.Own, Choices = c.Choices }).ToList();
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = columns, Height = 360, Margin = new Thickness(10) };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Shown", Binding = new System.Windows.Data.Binding("Visible") });
            grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new System.Windows.Data.Binding("Title"), Width = 180 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Width", Binding = new System.Windows.Data.Binding("Width") });
            // The kind list edits every row, built-in ones included; the header marks it as
            // meaningful for own columns.
            grid.Columns.Add(new DataGridComboBoxColumn { Header = "Kind (own)", ItemsSource = new[] { "Text", "Number", "Check", "Date", "Choice" },
                SelectedItemBinding = new System.Windows.Data.Binding("Kind") });
            // AcceptsReturn lets Enter start a new line inside the cell instead of ending the
            // edit, so choices can be typed one per line for ChoiceList to split.
            grid.Columns.Add(new DataGridTextColumn { Header = "Choices (own, one per line)", Binding = new System.Windows.Data.Binding("Choices"), Width = 200,
                EditingElementStyle = new Style(typeof(TextBox)) { Setters = { new Setter(TextBox.AcceptsReturnProperty, true) } } });

            var add = new Button { Content = "+ Own column", Margin = new Thickness(10, 0, 0, 0) };
            add.Click += (_, _) =>
            {
                // Takes the lowest free number. Example: with Own1 and Own3 present, n goes 1 to 2
                // and the new column is Own2, titled "Column 2".
                int n = 1;
                while (columns.Any(c => c.Key == "Own" + n)) n++;
                columns.Add(new ColumnDef { Key = "Own" + n, Title = "Column " + n, Own = true });
                // columns is a plain List that raises no change events, so the grid has to be
                // refreshed to show the new row.
                grid.Items.Refresh();
            };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(6, 0, 0, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(6, 0, 10, 0) };
            var buttons = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = false };
            buttons.Children.Add(add);
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(ok, Dock.Right);
            buttons.Children.Add(cancel); buttons.Children.Add(ok);
            var dialog = new Window { Title = "Columns of \"" + table.Name + "\"", Owner = owner, Width = 720, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel { Children = { grid, buttons } } };
            // CommitEdit pushes a cell still being edited into its copy before the window closes,
            // so the last typed value is kept; setting DialogResult then closes the dialog.
            ok.Click += (_, _) => { grid.CommitEdit(); dialog.DialogResult = true; };
            if (dialog.ShowDialog() != true) return false;
            // Rows whose key is blank or whitespace are dropped from the new column list.
            table.Columns = columns.Where(c => !string.IsNullOrWhiteSpace(c.Key)).ToList();
            return true;
        }
    }
}
