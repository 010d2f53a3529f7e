// Stand-in for Android's main thread (Android.OS.Looper): a queue of actions that whoever runs it
// (the launcher, a test) drains on its own thread, which is then the app's main thread. Running it
// installs a SynchronizationContext, so awaits started on the main thread come back to it. An
// exception thrown by an action ends the run and is thrown to the caller (on a phone it would
// crash the app); the rest of the queue stays.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper
    {
        public static Looper MainLooper { get; } = new Looper();

        readonly object _gate = new object();
        // Actions by the time they are due; equal times run in the order they were posted.
        readonly SortedDictionary<(long Due, long Seq), Action> _queue = new SortedDictionary<(long, long), Action>();
        readonly HashSet<long> _ticks = new HashSet<long>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly SynchronizationContext _context;
        long _seq;
        int _threadId = -1;

        Looper()
        {
            _context = new LooperContext(this);
        }

        /// <summary>True on the thread that runs (or last ran) the loop.</summary>
        public bool IsCurrentThread => Environment.CurrentManagedThreadId == _threadId;

        public void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

        public void PostDelayed(Action action, TimeSpan delay) => PostDelayed(action, delay, false);

        /// <summary>A timer's tick (tick true) is not work: a loop whose only actions are ticks is idle.</summary>
        public void PostDelayed(Action action, TimeSpan delay, bool tick)
        {
            lock (_gate)
            {
                _queue.Add((_clock.ElapsedMilliseconds + (long)delay.TotalMilliseconds, _seq), action);
                if (tick)
                    _ticks.Add(_seq);
                _seq++;
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// Runs actions until none has been due for the quiet period (default 300 ms), or until the
        /// time limit (default 30 s). True when the loop went idle, false at the limit.
        /// </summary>
        public bool RunUntilIdle(TimeSpan? quiet = null, TimeSpan? limit = null) =>
            Run((long)(quiet ?? TimeSpan.FromMilliseconds(300)).TotalMilliseconds,
                (long)(limit ?? TimeSpan.FromSeconds(30)).TotalMilliseconds);

        /// <summary>Runs every action that falls due during the time given.</summary>
        public void RunFor(TimeSpan duration) => Run(long.MaxValue, (long)duration.TotalMilliseconds);

        bool Run(long quiet, long limit)
        {
            var previous = SynchronizationContext.Current;
            _threadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                var end = _clock.ElapsedMilliseconds + limit;
                var lastWork = _clock.ElapsedMilliseconds;
                while (true)
                {
                    Action action = null;
                    var tick = false;
                    lock (_gate)
                    {
                        var now = _clock.ElapsedMilliseconds;
                        var next = _queue.FirstOrDefault();
                        if (next.Value != null && next.Key.Due <= now)
                        {
                            action = next.Value;
                            _queue.Remove(next.Key);
                            tick = _ticks.Remove(next.Key.Seq);
                        }
                        if (action == null)
                        {
                            if (quiet != long.MaxValue && now - lastWork >= quiet)
                                return true;
                            if (now >= end)
                                return false;
                            var wake = Math.Min(end, quiet == long.MaxValue ? end : lastWork + quiet);
                            if (next.Value != null)
                                wake = Math.Min(wake, next.Key.Due);
                            Monitor.Wait(_gate, (int)Math.Max(1, wake - now));
                            continue;
                        }
                    }
                    action();
                    if (!tick)
                        lastWork = _clock.ElapsedMilliseconds;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        class LooperContext : SynchronizationContext
        {
            readonly Looper _looper;

            public LooperContext(Looper looper)
            {
                _looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
