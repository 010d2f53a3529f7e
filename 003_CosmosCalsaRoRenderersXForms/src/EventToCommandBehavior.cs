/*
 * Connects a view event to an ICommand through reflection. On attach it looks the event up by name
 * and subscribes a delegate bound to this behaviour's OnEvent; on detach it unsubscribes that same
 * delegate. Command is bindable, while EventName and EventArgsConverter are plain properties.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Runs Command when the view raises the event named EventName. The command gets the event
    /// args, or what EventArgsConverter makes of them, and runs only if it can execute.
    /// </summary>
    public class EventToCommandBehavior : BindableBehavior<View>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public string EventName { get; set; }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public IValueConverter EventArgsConverter { get; set; }

        private EventInfo _eventInfo;
        private Delegate _handler;

        protected override void OnAttachedTo(View visualElement)
        {
            base.OnAttachedTo(visualElement);
            // EventName must name a public event of the view's runtime type before attaching;
            // otherwise _eventInfo is null and the next statement throws.
            _eventInfo = visualElement.GetType().GetRuntimeEvent(EventName);
            // The event's handler type must take arguments that OnEvent's (object, EventArgs)
            // parameters can accept; otherwise CreateDelegate throws.
            _handler = Delegate.CreateDelegate(_eventInfo.EventHandlerType, this,
                typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent)));
            _eventInfo.AddEventHandler(visualElement, _handler);
        }

        protected override void OnDetachingFrom(View view)
        {
            // The null-conditional call skips removal when attaching never set _eventInfo.
            _eventInfo?.RemoveEventHandler(view, _handler);
            base.OnDetachingFrom(view);
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            // The converter receives the raw args, with target type object and a null parameter
            // and culture.
            var parameter = EventArgsConverter != null
                ? EventArgsConverter.Convert(eventArgs, typeof(object), null, null)
                : eventArgs;
            if (Command != null && Command.CanExecute(parameter))
                Command.Execute(parameter);
        }
    }
}
