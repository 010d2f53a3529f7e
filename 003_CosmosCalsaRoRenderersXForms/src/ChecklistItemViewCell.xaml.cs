/*
 * Sizes a progress box from whichever checklist view model is bound, updating it each time the
 * binding context changes.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class ChecklistItemViewCell : ContentView
    {
        public ChecklistItemViewCell()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            double d;
            // A binding context of any other type, including null, leaves the box's bounds as they
            // were.
            if (BindingContext is ChecklistViewModel c)
            {
                d = c.ProgressFractionForDisplay;
                // Only the width varies, taking the display fraction; position stays at 0,0 and
                // height at 1.
                AbsoluteLayout.SetLayoutBounds(ProgressBox, new Rectangle(0, 0, d, 1));
            }
            else if (BindingContext is IncludedChecklistViewModel i)
            {
                d = i.ProgressFractionForDisplay;
                AbsoluteLayout.SetLayoutBounds(ProgressBox, new Rectangle(0, 0, d, 1));
            }
        }
    }
}
