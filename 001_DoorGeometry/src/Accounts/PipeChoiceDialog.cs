/*
 * A window that records which CustomPipeChoice the user picks. The four button handlers in the
 * nested DialogHandlers, and Escape, all go through Choose, which stores SelectedChoice and sets
 * DialogResult. DialogHandlers reaches the window's private controls through its Owner field, so
 * Owner must be set before any handler fires.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TormeTia.Revit.Views;

namespace Accounts;

    public sealed partial class PipeChoiceDialog : Window
    {
        private readonly ComboBox choiceBox;
        private readonly Button confirmButton;
        public CustomPipeChoice SelectedChoice { get; private set; }
        private void Choose(CustomPipeChoice choice)
        {
            // DialogResult is false only for the choice whose underlying value is zero, and true
            // for every other. Setting DialogResult on a window shown with ShowDialog closes it.
            SelectedChoice=choice;DialogResult=choice!=0;
        }
        private sealed partial class ChoiceItem{
            private readonly string label;public string Label=>label;
            /// <summary>
            /// The ComboBox shows items through ToString, so each entry appears as its Label.
            /// </summary>
            public override string ToString()=>Label;
        }
        private sealed partial class DialogHandlers
        {
            public PipeChoiceDialog Owner;
            internal void OnFirstChoiceClick(object sender,RoutedEventArgs e)
            {
                Owner.Choose(CustomPipeChoice.Pipe);
            }
            internal void OnSecondChoiceClick(object sender,RoutedEventArgs e)
            {
                Owner.Choose(CustomPipeChoice.Duct);
            }
            internal void OnThirdChoiceClick(object sender,RoutedEventArgs e)
            {
                Owner.Choose(CustomPipeChoice.Conduit);
            }
            internal void OnFourthChoiceClick(object sender,RoutedEventArgs e)
            {
                Owner.Choose(CustomPipeChoice.Cancel);
            }
            internal bool IsCurrentChoice(ChoiceItem item)=>item.Value()==currentValue;
            internal void OnSelectionChanged(object sender,SelectionChangedEventArgs e)
            {
                // The confirm button is enabled only while an item is selected.
                Owner.confirmButton.IsEnabled=Owner.choiceBox.SelectedItem!=null;
                if(Owner.SelectedValue()!=null)
                valueSelected(Owner.SelectedValue());
            }
            internal void PositionWindow(object sender,RoutedEventArgs e)
            {
                // Places the window 40 px from the right and 60 px from the bottom of the work
                // area, which excludes the taskbar. It reads ActualWidth and ActualHeight, so it
                // must run after layout has measured the window.
                Rect workArea=SystemParameters.WorkArea;
                Owner.Left=workArea.Right-Owner.ActualWidth-40;
                Owner.Top=workArea.Bottom-Owner.ActualHeight-60;
                // Focus goes to the confirm button when a choice already allows it, otherwise to
                // the list.
                if(Owner.confirmButton.IsEnabled)
                Owner.confirmButton.Focus();
                else
                    Owner.choiceBox.Focus();
            }
            internal void OnKeyDown(object sender,KeyEventArgs e)
            {
                // Escape goes through Choose with CustomPipeChoice.Cancel, the same as the fourth
                // button.
                if(e.Key==Key.Escape)
                Owner.Choose(CustomPipeChoice.Cancel);
            }
        }
    }
