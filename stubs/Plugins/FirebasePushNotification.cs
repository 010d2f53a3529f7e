// Stand-in for Plugin.FirebasePushNotification (library not served here): no push service is
// reached from here; the launcher can hand the app a new device token (RefreshToken).
using System;
using System.Collections.Generic;

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token) { Token = token; }
        public string Token { get; }
    }

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public IDictionary<string, object> Data { get; } = new Dictionary<string, object>();
    }

    public interface IFirebasePushNotification
    {
        event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
        event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
        event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;
    }

    public static class CrossFirebasePushNotification
    {
        static readonly PushNotifications _current = new PushNotifications();

        public static IFirebasePushNotification Current => _current;

        // The launcher uses this: the push service hands the app a new device token.
        public static void RefreshToken(string token)
        {
            _current.RaiseTokenRefresh(token);
        }

        class PushNotifications : IFirebasePushNotification
        {
            public event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
            public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
            public event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;

            public void RaiseTokenRefresh(string token)
            {
                OnTokenRefresh?.Invoke(this, new FirebasePushNotificationTokenEventArgs(token));
            }
        }
    }
}
