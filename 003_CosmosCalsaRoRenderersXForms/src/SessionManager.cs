using System;
using System.Threading;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Idle timer of the signed-in session: once tracking has started, OnSessionExpired is raised
    /// when SessionDuration passes without ExtendSession being called. It is raised once; tracking
    /// then stops until StartTrackSession is called again.
    /// </summary>
    public class SessionManager
    {
        private static readonly Lazy<SessionManager> _instance = new Lazy<SessionManager>(() => new SessionManager());
        public static SessionManager Instance => _instance.Value;

        private readonly object _lock = new object();
        private readonly Timer _timer;
        private bool _isTracking;

        public SessionManager()
        {
            _timer = new Timer(_ => Expire());
        }

        public TimeSpan SessionDuration { get; set; }

        /// <summary>
        /// Raised on a timer thread.
        /// </summary>
        public event EventHandler OnSessionExpired;

        public void StartTrackSession()
        {
            lock (_lock)
            {
                _isTracking = true;
                _timer.Change(SessionDuration, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Starts the duration again from now; does nothing while not tracking.
        /// </summary>
        public void ExtendSession()
        {
            lock (_lock)
            {
                if (_isTracking)
                    _timer.Change(SessionDuration, Timeout.InfiniteTimeSpan);
            }
        }

        public void EndTrackSession()
        {
            lock (_lock)
            {
                _isTracking = false;
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        private void Expire()
        {
            lock (_lock)
            {
                if (!_isTracking)
                    return;
                _isTracking = false;
            }
            OnSessionExpired?.Invoke(this, EventArgs.Empty);
        }
    }
}
