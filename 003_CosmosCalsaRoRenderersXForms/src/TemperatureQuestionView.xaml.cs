/*
 * Relays the manual temperature entry's editing events to a TemperatureQuestionViewModel taken
 * from the binding context. Focus starts manual input, each text change reports the current text,
 * and both completion and losing focus report the final text, so the same value can be reported
 * twice. When the binding context is null or another type, the events are ignored.
 */
using System;

using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class TemperatureQuestionView : ContentView
    {
        public TemperatureQuestionView()
        {
            InitializeComponent();
        }

        void Handle_Completed(object sender, EventArgs e)
        {
            // The handler must be wired to an Entry, because any other sender makes the cast null.
            var txtManual = (sender as Entry).Text;

            if (BindingContext != null)
            {
                TemperatureQuestionViewModel tVM = BindingContext as TemperatureQuestionViewModel;
                if (tVM != null)
                    tVM.ManualValueCompleted(txtManual);
            }
        }

        void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (BindingContext != null)
            {
                // NewTextValue is the whole text after the change, reported on every keystroke.
                TemperatureQuestionViewModel tVM = BindingContext as TemperatureQuestionViewModel;
                if (tVM != null)
                    tVM.ManualValueEntered(e.NewTextValue);
            }
        }

        void Handle_Focused(object sender, FocusEventArgs e)
        {
            if (BindingContext != null)
            {
                TemperatureQuestionViewModel tVM = BindingContext as TemperatureQuestionViewModel;
                if (tVM != null)
                    tVM.ManualValueStarted();
            }
        }

        void Handle_Unfocused(object sender, FocusEventArgs e)
        {
            if (BindingContext != null)
            {
                TemperatureQuestionViewModel tVM = BindingContext as TemperatureQuestionViewModel;
                if (tVM != null)
                {
                    // FocusEventArgs carries no text, so the final value is read from the Entry
                    // itself.
                    var txtManual = (sender as Entry).Text;
                    tVM.ManualValueCompleted(txtManual);
                }
            }
        }
    }
}
