/*
 * Builds the Extras menu and acts on the item chosen. Initialize fills Menu with an optional
 * thermometer entry followed by web links fetched from the API. MenuSelectedCommand either opens a
 * link's URL or navigates to the thermometer page. An idle-session message logs the user out after
 * the base handling runs.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class ExtrasViewModel : BasePageViewModel
    {
        /// <summary>
        /// Plain entries are told apart by ActionType. Only "digitalprobe" leads anywhere in
        /// MenuSelected.
        /// </summary>
        public class ExtrasMenuItem
        {
            public ExtrasMenuItem(string title, string actionType)
            {
                Title = title;
                ActionType = actionType;
            }

            public string Title { get; set; }

            public string ActionType { get; set; }
        }

        public class WebLinkMenuItem : ExtrasMenuItem
        {
            public WebLinkMenuItem(WebLink webLinkModel) : base(webLinkModel.Title, "weblink")
            {
                Url = webLinkModel.Url;
                // The model's external-view flag is inverted, so false there means open inside the
                // app.
                PreferInAppBrowser = !webLinkModel.UseExternalView;
            }

            public string Url { get; set; }

            public bool PreferInAppBrowser { get; set; }
        }

        public ObservableCollection<ExtrasMenuItem> Menu { get; set; }

        public IMvxAsyncCommand<ExtrasMenuItem> MenuSelectedCommand { get; private set; }

        public ExtrasViewModel(
            IMvxLogProvider logProvider,
            IMvxNavigationService navigationService) : base(logProvider, navigationService, true)
        {
            // Wraps MenuSelected so the view can pass the tapped item as the command parameter.
            MenuSelectedCommand = new MvxAsyncCommand<ExtrasMenuItem>(async (item) => await MenuSelected(item));
        }

        public async override Task Initialize()
        {
            await base.Initialize();

            // The menu is replaced with an empty collection before loading, so it holds no links if
            // loading fails.
            Menu = new ObservableCollection<ExtrasMenuItem>();

            // The handheld thermometer is offered only when a probe type is set.
            if (Mvx.IoCProvider.Resolve<IAppSettings>().ProbeType != "temperature_probetype_none")
            {
                Menu.Add(new ExtrasMenuItem(AppResource.Extras_Thermometer, "digitalprobe"));
            }

            // If fetching or reading the links throws, the error is swallowed. The menu keeps the
            // thermometer entry, if added, and any links appended before the failure.
            try
            {
                // Links without a title are skipped, and the rest are appended in the order the
                // API returns them.
                foreach (var l in ((IEnumerable<WebLink>)(await Mvx.IoCProvider.Resolve<ICalsaRoApiClient>().GetWebLinks()))
                            .Where(l => l.Title != null))
                {
                    Menu.Add(new WebLinkMenuItem(l));
                }
            }
            catch
            {
            }
        }

        protected async override Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);

            // Logout runs only after the base handler has finished.
            await Mvx.IoCProvider.Resolve<IApplication>().DoLogout(NavigationService);
        }

        async Task MenuSelected(ExtrasMenuItem item)
        {
            // The type test comes first, so a link item is opened whatever its ActionType. Any
            // other action type does nothing.
            if (item is WebLinkMenuItem webLinkItem)
            {
                Mvx.IoCProvider.Resolve<IUrlOpenerService>().OpenUrl(
                    webLinkItem.Url, webLinkItem.PreferInAppBrowser);
            }
            else if (item.ActionType == "digitalprobe")
            {
                await NavigationService.Navigate<ThermometerViewModel>();
            }
        }
    }
}
