using System;
using System.IO;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.Android;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare.Utility;
using MvvmCross.Forms.Platforms.Android.Core;
using MvvmCross.Forms.Presenters;
using MvvmCross.IoC;
using Serilog;
using ILogger = Cosmos.CalsaRo.Renderers.SmartCore.Interfaces.ILogger;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// The MvvmCross setup of the Android app: the platform's services (registered through
    /// Startup.Init, before the setup runs), the log and the Forms page presenter.
    /// </summary>
    public class Setup : MvxFormsAndroidSetup<App, FormsApp>
    {
        public static void ConfigureServices(IMvxIoCProvider ioc)
        {
            ioc.RegisterType<IAppSettings, AppSettings>();
            ioc.RegisterType<ILocalise, Localise>();
            ioc.RegisterType<IZipHelper, ZipHelper>();
            ioc.RegisterType<ICalsaRoApiClient, CalsaRoApiClient>();
            // The probe managers hold their connection, so there is one of each, made when first
            // asked for. Callers ask for the temperature one only while the probe type is not
            // "temperature_probetype_none", so with that type none is ever made, and a type chosen
            // later in the preferences still finds one.
            ioc.RegisterSingleton<ITemperatureProbeManager>(() => new BleProbeManager());
            ioc.RegisterSingleton<IOilQualityProbeManager>(() => new OilQualityProbeManager());
            ioc.RegisterType<IHud, Hud>();
            ioc.RegisterSingleton<ILogger>(() => new Logger());
            ioc.RegisterType<IApiClientHelper, ApiClientHelper>();
            ioc.RegisterType<ICookieHelper, CookieHelper>();
            ioc.RegisterType<IEmailService, EmailService>();
            ioc.RegisterType<IUrlOpenerService, UrlOpenerService>();
            ioc.RegisterType<ITimeZoneManager, TimeZoneManager>();
        }

        /// <summary>The log goes to logs/brandm8.log in the app's own files, beside its database.</summary>
        public static void ConfigureSerilog(LoggerConfiguration configuration)
        {
            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "logs", "brandm8.log");
            configuration.MinimumLevel.Debug().WriteTo.File(logFile);
        }

        protected override IMvxFormsPagePresenter CreateFormsPagePresenter(IMvxFormsViewPresenter viewPresenter) =>
            new MyFormsPagePresenter(viewPresenter);
    }
}
