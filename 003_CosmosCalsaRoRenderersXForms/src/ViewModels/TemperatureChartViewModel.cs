/*
 * Loads one asset's temperature history for the past seven days from the API and turns it into
 * chart points. Prepare receives the asset before Initialize runs. Initialize reads the scale
 * setting and then calls Refresh, which needs both the asset and the scale. An idle session
 * message logs the user out.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.XForms.Resources;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// One point of an asset's temperature history, in the scale the app shows.
    /// </summary>
    public class TemperatureReading
    {
        public DateTime Date { get; set; }
        public double Temperature { get; set; }
    }

    /// <summary>
    /// The temperature history of one asset over the last week, oldest first, for the chart.
    /// </summary>
    public class TemperatureChartViewModel : BasePageViewModel,
                                 IMvxViewModel<TemperatureChartViewModelParams>
    {
        /// <summary>
        /// The history starts this long before the current UTC time.
        /// </summary>
        private static readonly TimeSpan HistoryPeriod = TimeSpan.FromDays(7);

        private ObservableCollection<TemperatureReading> _readings = new ObservableCollection<TemperatureReading>();
        private bool _useFahrenheit;

        public TemperatureChartViewModel(IMvxLogProvider logProvider,
                                 IMvxNavigationService navigationService)
                                 : base(logProvider, navigationService, true)
        {
        }

        public TemperatureAssetViewModel Asset { get; private set; }

        public ObservableCollection<TemperatureReading> Readings
        {
            get { return _readings; }
            set { SetProperty(ref _readings, value); }
        }

        public string DateAxisTitle => AppResource.TempGraph_Date;

        /// <summary>
        /// The unit comes from the same flag Refresh uses to convert values, so the axis and the
        /// points agree.
        /// </summary>
        public string TemperatureAxisTitle => $"{AppResource.TempGraph_Temperature} ({(_useFahrenheit ? "°F" : "°C")})";

        public void Prepare(TemperatureChartViewModelParams modelParams)
        {
            Asset = modelParams.Asset;
            Title = Asset.Name;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Any other setting value leaves the chart in Celsius.
            _useFahrenheit = Mvx.IoCProvider.Resolve<IAppSettings>().TemperatureScale == "temperature_scale_fahrenheit";
            await Refresh();
        }

        protected override async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await base.HandleIdleSessionAsync(obj);

            var app = Mvx.IoCProvider.Resolve<IApplication>();
            // The idle session ends in a logout, after the base class has handled the message.
            await app.DoLogout(NavigationService);
        }

        /// <summary>
        /// Values that do not parse are left out; when the server cannot be asked the chart stays
        /// empty.
        /// </summary>
        public async Task Refresh()
        {
            IsBusy = true;
            try
            {
                var client = Mvx.IoCProvider.Resolve<ICalsaRoApiClient>();
                var properties = await client.GetAssetProperties(Asset.AssetId, new[] { "temperature" }, DateTime.UtcNow - HistoryPeriod);

                var readings = new ObservableCollection<TemperatureReading>();
                // Values are ordered by change time, so the chart gets oldest first.
                foreach (var property in properties.OrderBy(p => p.LastChangedUtc))
                {
                    // NumberStyles.Any with the invariant culture accepts a value such as "21.5";
                    // anything that does not parse is skipped.
                    if (float.TryParse(property.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out float celsius))
                    {
                        readings.Add(new TemperatureReading
                        {
                            Date = property.LastChangedUtc.ToLocalTime(),
                            Temperature = Math.Round(_useFahrenheit ? celsius * 9 / 5 + 32 : celsius, 1)
                        });
                    }
                }

                // The whole collection is swapped in one property change rather than filled item
                // by item.
                Readings = readings;
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, and Readings keeps whatever collection it
                // held before.
                _log.Error($"Temperature history for {Asset.AssetId}: {ex.Message}");
            }

            IsBusy = false;
        }
    }
}
