using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Api.Models;
using MvvmCross.Navigation;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// What the app object (App) offers the view models and the platform: the chosen store, the
    /// idle-session tracking and signing out.
    /// </summary>
    public interface IApplication
    {
        Store CurrentLocation { get; set; }
        /// <summary>
        /// Emits the name of each property that changes.
        /// </summary>
        IObservable<string> WhenPropertyChanged { get; }
        bool SessionHasTimedOut { get; }
        bool DoneAppUpdateCheck { get; set; }
        void StartTrackingSession(int timeoutMinutes);
        void StopTrackingSession();
        void OnIdleSessionWillEnd();
        Task DoLogout(IMvxNavigationService navigationService);
    }
}
