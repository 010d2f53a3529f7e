/*
 * Forwards editing events from an Entry to the OilQualityQuestionViewModel set as BindingContext.
 * Focus starts manual entry, each text change passes the new text, and either the Completed event
 * or losing focus passes the final text on. Each handler does nothing when the context is null or
 * of another type.
 */
using System;
using System.Reactive.Linq;

using Xamarin.Forms;

using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms
{
	public partial class OilQualityQuestionView : ContentView
	{
		public OilQualityQuestionView()
		{
			InitializeComponent();
		}
		
		void Handle_Completed(object sender, System.EventArgs e)
		{
			// The cast throws InvalidCastException if the handler is wired to anything other than
			// an Entry.
			var entry = (Entry)sender;
			var text = entry.Text;
			if (BindingContext != null)
			{
				var vm = this.BindingContext as OilQualityQuestionViewModel;
				if(vm != null)
					vm.ManualValueCompleted(text); 
			}
		}

		void Handle_TextChanged (object sender, Xamarin.Forms.TextChangedEventArgs e)
		{
			if (BindingContext != null)
			{
				var vm = this.BindingContext as OilQualityQuestionViewModel;
				if (vm != null)
					vm.ManualValueEntered(e.NewTextValue);
			}
		}

		void Handle_Focused (object sender, Xamarin.Forms.FocusEventArgs e)
		{
			if (BindingContext != null)
			{
				var vm = this.BindingContext as OilQualityQuestionViewModel;
				if (vm != null)
					vm.ManualValueStarted();
			}
		}

		void Handle_Unfocused (object sender, Xamarin.Forms.FocusEventArgs e)
		{
			if (BindingContext != null)
			{
				var vm = this.BindingContext as OilQualityQuestionViewModel;
				if (vm != null)
				{
					var entry = (Entry)sender;
					var text = entry.Text;
					// Pressing return and then leaving the field can send the same text twice,
					// once from Handle_Completed and once here.
					vm.ManualValueCompleted(text);
				}
			}
		}
	}
}
