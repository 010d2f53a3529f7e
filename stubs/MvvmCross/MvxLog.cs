// Stand-in for MvvmCross logging (library not served here): IMvxLog writes to the program's log,
// Serilog's static Log, which the app configures.
using Serilog.Core;
using Serilog.Events;

namespace MvvmCross.Logging
{
    public interface IMvxLogProvider
    {
        IMvxLog GetLogFor(string name);
    }

    public interface IMvxLog
    {
        void Write(LogEventLevel level, string message);
    }

    public static class MvxLogExtensions
    {
        public static void Info(this IMvxLog log, string message) => log.Write(LogEventLevel.Information, message);
    }

    internal class MvxSerilogLogProvider : IMvxLogProvider
    {
        public IMvxLog GetLogFor(string name) => new MvxSerilogLog(name);
    }

    internal class MvxSerilogLog : IMvxLog
    {
        private readonly string _name;

        public MvxSerilogLog(string name)
        {
            _name = name;
        }

        // Serilog.Log.Logger is read on every write, so a logger configured later is still used.
        public void Write(LogEventLevel level, string message) =>
            Serilog.Log.ForContext(Constants.SourceContextPropertyName, _name).Write(level, "{Message:l}", message);
    }
}
