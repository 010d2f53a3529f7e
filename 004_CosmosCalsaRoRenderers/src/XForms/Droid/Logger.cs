using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// The app's log, written through Serilog (Setup.ConfigureSerilog says where). Messages are
    /// written as they are, not read as Serilog templates.
    /// </summary>
    public class Logger : ILogger
    {
        public void Debug(string s) => Serilog.Log.Debug("{Message:l}", s);

        public void Error(string s) => Serilog.Log.Error("{Message:l}", s);

        public void Warning(string s) => Serilog.Log.Warning("{Message:l}", s);

        public void Information(string s) => Serilog.Log.Information("{Message:l}", s);
    }
}
