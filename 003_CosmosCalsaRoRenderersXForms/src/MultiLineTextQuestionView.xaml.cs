/*
 * A view that forwards its Handle_Completed handler to the OnEditCompleted delegate field, passing
 * itself as sender and empty event args; nothing is invoked while that field is null.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class MultiLineTextQuestionView : ContentView
    {
        public EventHandler OnEditCompleted;

        public MultiLineTextQuestionView()
        {
            InitializeComponent();
        }

        void Handle_Completed(object sender, EventArgs e)
        {
            OnEditCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
