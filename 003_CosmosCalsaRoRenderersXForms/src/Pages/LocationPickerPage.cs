/*
 * Shows a modal page where the user picks a location from a table that is built from the view
 * model's lists each time the page appears. Recent and in-progress locations get a section each,
 * but only when their list has items, and an all-locations entry is always added last. Hardware
 * and override back navigation are routed to closing the view model rather than popping the page
 * directly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;


namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [MvxModalPresentation(WrapInNavigationPage = true, NoHistory = true)]
    public class LocationPickerPage : MvxContentPage<LocationPickerViewModel>, IBackHandler
    {
        public LocationPickerPage()
        {
            // Turns off the iOS safe-area inset so the table can reach the screen edges.
            On<iOS>().SetUseSafeArea(false);
        }

        public bool EnableBackButtonOverride => true;
        /// <summary>
        /// Starts ViewModel.Close(0) on a background task and returns at once without awaiting, so
        /// the caller does not wait for the close to finish.
        /// </summary>
        public void GoingBack()
        {
            Task.Run(async () =>
            {
                await ViewModel.Close(0);
            });
        }

        protected override bool OnBackButtonPressed()
        {
            GoingBack();
            // Returning true marks the back press as handled, so the default pop is suppressed and
            // closing happens only through GoingBack.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Title = ViewModel.Title;
            // A new table replaces Content on every appearance, so returning to the page rebuilds
            // the sections from the view model's current lists.
            var table = new CustomTableView
            {
                Root = new TableRoot(),
                Intent = TableIntent.Menu,
                HasUnevenRows = true
            };

            table.GroupHeaderTextColor = Color.FromHex("#2196f3");
            table.GroupHeaderDividerColor = Color.FromHex("#2196f3");
            Content = table;
            
            // Skipping empty lists keeps a section header from showing with no rows under it.
            if (ViewModel.RecentLocations.Any())
            {
                var section = new TableSection(XForms.Resources.AppResource.Main_RecentLocations);

                foreach (var item in ViewModel.RecentLocations)
                {
                    var cell = new MainMenuViewCell
                    {
                        Command = ViewModel.SelectedLocationCommand,
                        BindingContext = item
                    };

                    section.Add(cell);
                }

                table.Root.Add(section);
            }

            if (ViewModel.InProgressLocations.Any())
            {
                var section = new TableSection(XForms.Resources.AppResource.Main_InProgress);

                foreach (var item in ViewModel.InProgressLocations)
                {
                    var cell = new MainMenuViewCell
                    {
                        Command = ViewModel.SelectedLocationCommand,
                        BindingContext = item
                    };

                    section.Add(cell);
                }

                table.Root.Add(section);
            }


            // The all-locations row is bound to a throwaway LocationViewModel that has only Name
            // set, so the cell has text to show, and it runs AllLocationsCommand instead of the
            // per-item selection command.
            var allLocations = new MainMenuViewCell
            {

                Command = ViewModel.AllLocationsCommand,
                BindingContext = new LocationViewModel { Name = XForms.Resources.AppResource.Main_AllLocations },
                StyleId = "disclosure"
            };

            table.Root.Add(new TableSection(XForms.Resources.AppResource.Main_Locations)
            {
                allLocations
            });
        }
    }
}
