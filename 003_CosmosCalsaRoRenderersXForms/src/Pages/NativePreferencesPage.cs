/*
 * Reads IAppSettings once when the page is built and fills plain controls with its values. It
 * writes every value back only in the Close toolbar handler and then pops the modal page, so
 * closing any other way changes nothing. Each picker maps its index to a fixed setting string:
 * index 1 is the second option and index 0 the first.
 */
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using MvvmCross;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// The user's settings (the keys of the Android preference screen that IAppSettings can
    /// write), shown modally from the login page's menu and kept when the page is closed.
    /// </summary>
    public class NativePreferencesPage : ContentPage
    {
        public NativePreferencesPage()
        {
            // Resolved from the MvvmCross container at construction; the Close handler uses this
            // same instance.
            var settings = Mvx.IoCProvider.Resolve<IAppSettings>();
            Title = AppResource.Preferences;

            var groupCode = new Entry { Placeholder = AppResource.Login_GroupCode, Text = settings.GroupCode };
            var useSso = new Switch { IsToggled = settings.UseSsoForLogin };
            var probeType = new Picker { Title = "Probe type", ItemsSource = new[] { "Bluetooth probe", "None" } };
            // Any stored value other than the none key, including null, shows Bluetooth probe, and
            // saving then writes the BLE key.
            probeType.SelectedIndex = settings.ProbeType == "temperature_probetype_none" ? 1 : 0;
            var stayConnected = new Switch { IsToggled = settings.TemperatureProbeStayConnected };
            var temperatureScale = new Picker { Title = "Temperature scale", ItemsSource = new[] { "Celsius", "Fahrenheit" } };
            // Only the Fahrenheit key selects index 1; any other value shows Celsius and is saved
            // as the Celsius key.
            temperatureScale.SelectedIndex = settings.TemperatureScale == "temperature_scale_fahrenheit" ? 1 : 0;

            ToolbarItems.Add(new ToolbarItem(AppResource.Dlg_Close, null, async () =>
            {
                // Trims the entry and turns null text into an empty string, so GroupCode is never
                // set to null here.
                settings.GroupCode = groupCode.Text?.Trim() ?? string.Empty;
                settings.UseSsoForLogin = useSso.IsToggled;
                settings.ProbeType = probeType.SelectedIndex == 1 ? "temperature_probetype_none" : "temperature_probetype_ble";
                settings.TemperatureProbeStayConnected = stayConnected.IsToggled;
                settings.TemperatureScale = temperatureScale.SelectedIndex == 1 ? "temperature_scale_fahrenheit" : "temperature_scale_celcius";
                await Navigation.PopModalAsync();
            }));

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(20, 10),
                    Children =
                    {
                        new Label { Text = "Group code" }, groupCode,
                        new Label { Text = "Use single sign-on" }, useSso,
                        new Label { Text = "Probe type" }, probeType,
                        new Label { Text = "Keep the probe connected" }, stayConnected,
                        new Label { Text = "Temperature scale" }, temperatureScale
                    }
                }
            };
        }
    }
}
