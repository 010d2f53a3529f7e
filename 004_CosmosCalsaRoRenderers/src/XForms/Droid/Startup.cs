using System;
using Cosmos.CalsaRo.Core.IoC;
using MvvmCross;
using MvvmCross.IoC;
using Serilog;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// Runs first, before MvvmCross sets up: the log, then the app's services in MvvmCross's
    /// container. The service locator resolves from that same container, so both ways of resolving
    /// give the same services, including those App.Initialize registers later.
    /// </summary>
    public static class Startup
    {
        public static void Init(Action<IMvxIoCProvider> configureServices, Action<LoggerConfiguration> configureSerilog)
        {
            var loggerConfiguration = new LoggerConfiguration();
            configureSerilog(loggerConfiguration);
            Log.Logger = loggerConfiguration.CreateLogger();

            configureServices(Mvx.IoCProvider);
            ServiceLocator.SetResolver(Mvx.IoCProvider.Resolve);
        }
    }
}
