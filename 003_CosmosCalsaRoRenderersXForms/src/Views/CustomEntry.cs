/*
 * Extends the Xamarin.Forms Entry with three bindable values: an InputUIType for the kind of
 * input, a view to receive focus next, and a command to run when input is finished. OnNext and
 * OnDone read the last two and act on them. Each method does nothing while its value is null, so
 * either can be called before anything is bound.
 */
using System.Windows.Input;
using Cosmos.Questionare;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class CustomEntry : Entry
    {
        public static readonly BindableProperty InputTypeProperty =
            BindableProperty.Create(nameof(InputType), typeof(InputUIType),
                typeof(CustomEntry), default(InputUIType),
                BindingMode.TwoWay, propertyChanged: null);

        public InputUIType InputType
        {
            get => (InputUIType)GetValue(InputTypeProperty);
            set
            {
                SetValue(InputTypeProperty, value);
            }
        }

        public static readonly BindableProperty NextViewProperty =
         BindableProperty.Create(nameof(ReturnKeyType), typeof(View),
        typeof(CustomEntry), null, BindingMode.TwoWay, propertyChanged: null);

        public View NextView
        {
            get => (View)GetValue(NextViewProperty);
            set
            {
                SetValue(NextViewProperty, value);
            }
        }

        public static readonly BindableProperty DoneCommandProperty =
         BindableProperty.Create(nameof(Command), typeof(ICommand),
          typeof(CustomEntry), null, BindingMode.TwoWay, propertyChanged: null);

        public ICommand DoneCommand
        {
            get => (ICommand)GetValue(DoneCommandProperty);
            set
            {
                SetValue(DoneCommandProperty, value);
            }
        }

        /// <summary>
        /// Moves focus to NextView; with no next view set, the call does nothing and focus stays
        /// here.
        /// </summary>
        public void OnNext()
        {
            NextView?.Focus();
        }

        /// <summary>
        /// Runs DoneCommand with a null parameter and does not call CanExecute first.
        /// </summary>
        public void OnDone()
        {
            DoneCommand?.Execute(null);
        }
    }
}
