// Stand-in for Microsoft.AppCenter with Analytics and Crashes (libraries not served here): the
// start, the events and the errors go to the program's log (Serilog's static Log).
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Log.Information("AppCenter started with {Services}", string.Join(", ", services.Select(s => s.Name)));
        }

        public static void SetUserId(string userId)
        {
            Log.Information("AppCenter user {UserId}", userId);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Log.Information("AppCenter event {Name} {@Properties}", name, properties);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Log.Error(exception, "AppCenter error {@Properties}", properties);
        }
    }
}
