/*
 * Wraps the callback-based action sheet in a Task: an option or destructive button completes it
 * with that button's text, and cancel cancels it.
 */
using Acr.UserDialogs;

using System.Threading.Tasks;



namespace Cosmos.CalsaRo.Renderers.XForms
{
    public static class UserDialogExtensions
    {
        public static Task<string> ShowActionSheetAsync(this IUserDialogs dialogs, ActionSheetConfig config)
        {
            var tcs = new TaskCompletionSource<string>();

            // Setup runs on the thread pool, so tcs.Task is returned before any choice is made.
            _ = Task.Run(() =>
            {
                foreach (var option in config.Options)
                {
                    // Each closure captures its own option.
                    option.Action = () => tcs.SetResult(option.Text);
                }

                if (config.Destructive is not null)
                {
                    config.Destructive.Action = () => tcs.SetResult(config.Destructive.Text);
                }

                if (config.Cancel is not null)
                {
                    // Awaiting callers get a TaskCanceledException rather than a string.
                    config.Cancel.Action = () => tcs.SetCanceled();
                }

                _ = dialogs.ActionSheet(config);
            });

            return tcs.Task;
        }
    }
}
