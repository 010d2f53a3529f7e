/*
 * Forwards tracking calls to the AppCenter SDK. StartTiming stores a name, properties and a
 * running Stopwatch under a new Guid in a static dictionary. StopTiming removes that entry and
 * sends one event with the elapsed time, so each handle yields at most one event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// ITracker over AppCenter: events go to Analytics, handled errors to Crashes. A timing is
    /// tracked as one event, when it stops, with its duration in milliseconds.
    /// </summary>
    public class AppCenterTracker : ITracker
    {
        /// <summary>
        /// Static and concurrent, so handles work across tracker instances and threads. An entry
        /// whose timing is never stopped stays here.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Tuple<string, Dictionary<string, string>, Stopwatch>> _timings =
            new ConcurrentDictionary<Guid, Tuple<string, Dictionary<string, string>, Stopwatch>>();

        public void IdentifyUser(string uid, string fullname, string description)
        {
            // Only uid is passed on; fullname and description are not used.
            AppCenter.SetUserId(uid);
        }

        public void Track(string trackIdentifier, Dictionary<string, string> table = null)
        {
            Analytics.TrackEvent(trackIdentifier, table);
        }

        public void HandledError(Exception ex, Dictionary<string, string> properties = null)
        {
            Crashes.TrackError(ex, properties);
        }

        public Guid StartTiming(string trackIdentifier, Dictionary<string, string> table = null)
        {
            var handle = Guid.NewGuid();
            _timings[handle] = Tuple.Create(trackIdentifier, table, Stopwatch.StartNew());
            return handle;
        }

        public void StopTiming(Guid timingHandle)
        {
            // An unknown or already-stopped handle finds nothing, and no event is sent.
            if (_timings.TryRemove(timingHandle, out var timing))
            {
                // Copies the caller's table, or starts an empty one when it was null, so adding
                // DurationMs never changes the dictionary the caller passed in.
                var properties = new Dictionary<string, string>(timing.Item2 ?? new Dictionary<string, string>());
                properties["DurationMs"] = timing.Item3.ElapsedMilliseconds.ToString();
                Analytics.TrackEvent(timing.Item1, properties);
            }
        }
    }
}
