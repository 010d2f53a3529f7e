using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.XForms.Droid
{
    /// <summary>
    /// The busy overlay: Acr.UserDialogs' loading dialog, one at a time, whose text a new message
    /// or status replaces.
    /// </summary>
    public class Hud : IHud
    {
        public void Show(string message) => UserDialogs.Instance.ShowLoading(message, MaskType.Black);

        /// <summary>
        /// When the time is up the overlay closes and the action runs, on a worker thread.
        /// </summary>
        public void ShowWithTimeout(string message, TimeSpan timeout, Action timeoutAction)
        {
            Show(message);
            Task.Delay(timeout).ContinueWith(_ =>
            {
                Dismiss();
                timeoutAction?.Invoke();
            });
        }

        public void Dismiss() => UserDialogs.Instance.HideLoading();

        public void SetStatus(string statusMessage) => Show(statusMessage);
    }
}
