/*
 * Modal MvvmCross page that lists checklists, routes item taps to the view model's select command
 * and sends every back gesture through the view model's BackCommand. How back works depends on the
 * platform: iOS and Android use CustomBackButtonAction (exposed through GoingBack), other
 * platforms get a back toolbar item, and the hardware back button is always intercepted.
 * BackButtonEnabled mirrors the view model's BackEnabled, and the items are refreshed each time
 * the page appears.
 */
using System;
using Cosmos.CalsaRo.Renderers.XForms.Pages;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.Views;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
	[MvxModalPresentation(WrapInNavigationPage = true, NoHistory = false, Animated = true)]
    public partial class IncludedChecklistsStepPage : MvxContentPage<IncludedChecklistsStepViewModel>, IBackHandler
	{
		public IncludedChecklistsStepPage()
		{
			InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
		    {
		        // turn off back button for iOS so we can use the custom back action
                NavigationPage.SetHasBackButton(this, false);

		        // EnableBackButtonOverride is read only here, right after InitializeComponent, so
		        // only its value at construction decides the wiring; changing it later has no
		        // effect.
		        if (EnableBackButtonOverride)
		        {
		            NavigationPage.SetBackButtonTitle(this, AppResource.Checklist_Back);
		            // Only runs the command when CanExecute allows, so a disabled back does
		            // nothing.
		            CustomBackButtonAction = () =>
		            {
		                if (ViewModel.BackCommand.CanExecute())
		                {
		                    ViewModel.BackCommand.Execute();
		                }
		            };
		        }
		        else
		        {
		            // Without the override the standard iOS back button is restored after being
		            // hidden above.
		            NavigationPage.SetHasBackButton(this, true);
		        }
            }
            else if (Device.RuntimePlatform == Device.Android)
		    {
		        if (EnableBackButtonOverride)
		        {
		            CustomBackButtonAction = () =>
		            {
		                if (ViewModel.BackCommand.CanExecute())
		                {
		                    ViewModel.BackCommand.Execute();
		                }
		            };
		        }
            }
            else
            {
                // UWP and WPF - turn off back button and insert a toolbar item for it
                NavigationPage.SetHasBackButton(this, false);
            }
        }

	    protected override void OnBindingContextChanged()
	    {
	        base.OnBindingContextChanged();
	        // Binding context can change before a view model exists; the behavior and toolbar item
	        // need ViewModel's commands.
	        if (ViewModel == null)
            {
                return;
            }

            // Turns the list's ItemTapped event into ChecklistSelectCommand, with the converter
            // shaping the event args into the command parameter.
            var eventToCommandBehavior = new EventToCommandBehavior
            {
                EventName = "ItemTapped",
                Command = ViewModel.ChecklistSelectCommand,
                EventArgsConverter = new ItemTappedEventArgsConverter()
            };
            ChecklistsList.Behaviors.Add(eventToCommandBehavior);

            if (Device.RuntimePlatform != Device.iOS && Device.RuntimePlatform != Device.Android)
            {
                // UWP and WPF
                InsertBackToolbarButton();
            }
        }

	    private void InsertBackToolbarButton()
	    {
            var toolbarItem = new ToolbarItem
            {
                Command = ViewModel.BackCommand,
                Text = AppResource.Checklist_Back
            };

            if (Device.RuntimePlatform == Device.UWP)
	        {
	            // The icon and the Secondary order apply only on UWP; WPF gets a text-only primary
	            // item.
	            toolbarItem.Icon = "Assets/ic_arrow_back_white_24dp.png";
	            toolbarItem.Order = ToolbarItemOrder.Secondary;
	        }

	        // Inserting at index 0 makes back the first toolbar item, ahead of any items already
	        // present.
	        ToolbarItems.Insert(0, toolbarItem);
        }

	    protected override void OnAppearing()
	    {
	        base.OnAppearing();
	        // Runs on every appearance, so returning to this page reloads the list; skipped while
	        // no view model is set.
	        ViewModel?.RefreshItems();
        }

	    public Action CustomBackButtonAction { get; set; }

        public bool EnableBackButtonOverride { 
			get { return (bool)GetValue(EnableBackButtonOverrideProperty); }
			set { SetValue(EnableBackButtonOverrideProperty, value);}
		}

		public static readonly BindableProperty EnableBackButtonOverrideProperty =
                        BindableProperty.Create("EnableBackButtonOverride", typeof(bool), typeof(IncludedChecklistsStepPage), false);

        public void GoingBack()
        {
            // Does nothing when no action was assigned, which is the case on UWP and WPF or when
            // the override is off.
            CustomBackButtonAction?.Invoke();
        }

        public bool BackButtonEnabled 
        {
            get { return (bool)GetValue(BackButtonEnabledProperty); }
            set {  SetValue(BackButtonEnabledProperty, value); }
        }

        public static readonly BindableProperty BackButtonEnabledProperty =
            BindableProperty.Create("BackButtonEnabled", typeof(bool), typeof(IncludedChecklistsStepPage), false);

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();
            BackButtonEnabled = ViewModel.BackEnabled;
            // Keeps BackButtonEnabled in step with later changes to the view model's BackEnabled,
            // not just its initial value.
            ViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "BackEnabled")
                {
                    BackButtonEnabled = ViewModel.BackEnabled;
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            if (ViewModel.BackCommand.CanExecute())
            {
                ViewModel.BackCommand.Execute();
            }

            // Returning true stops Forms from popping the page itself, so leaving depends only on
            // BackCommand.
            return true; // we have handled it
        }

	    private void ItemTapped(object sender, ItemTappedEventArgs e)
	    {
	        var list = (ListView) sender;
            // Clearing the selection keeps the tapped row from staying highlighted.
            list.SelectedItem = null;
	    }
    }
}
