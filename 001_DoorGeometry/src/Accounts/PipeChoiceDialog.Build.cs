using System.Windows;
using System.Windows.Controls;
using Framing;
using TormeTia.Revit.Views;

namespace Accounts;

    public sealed partial class PipeChoiceDialog
    {
        /// <summary>
        /// The dialog, built in code: the list of the three kinds (the current one chosen), then the buttons
        /// Pipe, Duct, Conduit and Cancel. Pipe is the confirm button.
        /// </summary>
        public PipeChoiceDialog(CustomPipeChoice current)
        {
            var handlers=new DialogHandlers{Owner=this};
            handlers.valueSelected(current);
            DialogHelpers.ConfigureDialogWindow(this,"Custom Pipe",360);
            choiceBox=new ComboBox{Margin=new Thickness(0,0,0,8)};
            foreach(var item in new[]{new ChoiceItem("Pipe",CustomPipeChoice.Pipe),new ChoiceItem("Duct",CustomPipeChoice.Duct),new ChoiceItem("Conduit",CustomPipeChoice.Conduit)})
            {
                choiceBox.Items.Add(item);
                if(handlers.IsCurrentChoice(item))
                choiceBox.SelectedItem=item;
            }
            confirmButton=new Button{Content="Pipe",IsDefault=true,IsEnabled=choiceBox.SelectedItem!=null,MinWidth=70,Margin=new Thickness(0,0,6,0)};
            var ductButton=new Button{Content="Duct",MinWidth=70,Margin=new Thickness(0,0,6,0)};
            var conduitButton=new Button{Content="Conduit",MinWidth=70,Margin=new Thickness(0,0,6,0)};
            var cancelButton=new Button{Content="Cancel",MinWidth=70};
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            foreach(var button in new[]{confirmButton,ductButton,conduitButton,cancelButton})
            buttons.Children.Add(button);
            var root=new StackPanel{Margin=new Thickness(12)};
            root.Children.Add(choiceBox);
            root.Children.Add(buttons);
            Content=root;
            choiceBox.SelectionChanged+=handlers.OnSelectionChanged;
            confirmButton.Click+=handlers.OnFirstChoiceClick;
            ductButton.Click+=handlers.OnSecondChoiceClick;
            conduitButton.Click+=handlers.OnThirdChoiceClick;
            cancelButton.Click+=handlers.OnFourthChoiceClick;
            Loaded+=handlers.PositionWindow;
            KeyDown+=handlers.OnKeyDown;
        }
        private CustomPipeChoice? SelectedValue()=>(choiceBox.SelectedItem as ChoiceItem)?.Value();
        private sealed partial class ChoiceItem{
            private readonly CustomPipeChoice value;public CustomPipeChoice Value()=>value;
            public ChoiceItem(string label,CustomPipeChoice value){this.label=label;this.value=value;}
        }
        private sealed partial class DialogHandlers
        {
            private CustomPipeChoice? currentValue;
            internal void valueSelected(CustomPipeChoice? value)=>currentValue=value;
        }
    }
