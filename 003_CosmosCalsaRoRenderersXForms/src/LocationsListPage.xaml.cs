/*
 * Shows the locations list as a modal page wrapped in a navigation page, and sends both the
 * hardware back button and the IBackHandler hook to closing the view model with 0.
 */
using System;
using Cosmos.CalsaRo.Renderers.XForms.Pages;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [MvxModalPresentationAttribute(WrapInNavigationPage = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationsListPage : MvxContentPage<LocationsListViewModel>, IBackHandler
    {
        
        public LocationsListPage()
        {
            InitializeComponent();
        }

        public bool EnableBackButtonOverride => true;

        public void GoingBack()
        {
            // Starts the close on a thread-pool task without awaiting it, so GoingBack returns at
            // once.
            System.Threading.Tasks.Task.Run(async () => { await ViewModel.Close(0); });
        }

        protected override bool OnBackButtonPressed()
        {
            GoingBack();
            // Returning true blocks the default back navigation; the view model's close does the
            // leaving.
            return true;
        }

        void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null; // de-select the row
        }
    }
}
