/*
 * Builds a list cell whose tap runs the ItemSelectedCommand found on the cell's binding context,
 * passing that context as the argument.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class ViewCellEx : ViewCell {
              
        private View _viewLayout;

        public readonly static BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ViewCellEx), null, BindingMode.OneWay, null, null, null, null, null);
 
        public ICommand Command {
            get { return (ICommand)GetValue (CommandProperty); }
            set { SetValue (CommandProperty, value);}
        }

        public ViewCellEx() {

            // The path resolves against each row's item, so an item without ItemSelectedCommand
            // leaves Command null.
            this.SetBinding(ViewCellEx.CommandProperty, new Binding("ItemSelectedCommand"));
 
            this._viewLayout = new StackLayout();
            base.View = this._viewLayout;

            base.Tapped += (sender, e) =>
            {
                object item = ( (ViewCell)sender ).BindingContext;
                
                // Skips the call when no command is bound or it refuses this item.
                if (Command != null && Command.CanExecute(item)) {
                    Command.Execute(item);
                }
            };
        }
    }
}
