using System;
using System.Reactive.Concurrency;

namespace Cosmos.CalsaRo.Renderers.XForms.Extensions
{
    public static class SchedulerExtensions
    {
        /// <summary>
        /// Runs the action every interval, the first time one interval from now, until the
        /// returned handle is disposed.
        /// </summary>
        public static IDisposable ScheduleRecurringAction(this IScheduler scheduler, TimeSpan interval, Action action)
        {
            return scheduler.Schedule(interval, scheduleNext =>
            {
                action();
                scheduleNext(interval);
            });
        }
    }
}
