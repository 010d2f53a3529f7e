// Stand-in for MvvmCross (library not served here): runs work on the UI thread through
// Xamarin.Forms' Device, inline when already there or when no Forms platform is set up.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MvvmCross.Base
{
    public static class MvxMainThread
    {
        public static void Post(Action action)
        {
            if (IsInvokeRequired())
                Device.BeginInvokeOnMainThread(action);
            else
                action();
        }

        public static Task<T> RunAsync<T>(Func<Task<T>> work)
        {
            if (!IsInvokeRequired())
                return work();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    done.SetResult(await work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        private static bool IsInvokeRequired()
        {
            try
            {
                return Device.IsInvokeRequired;
            }
            catch (InvalidOperationException)
            {
                // Forms has no platform services yet (nothing called Forms.Init).
                return false;
            }
        }
    }
}
