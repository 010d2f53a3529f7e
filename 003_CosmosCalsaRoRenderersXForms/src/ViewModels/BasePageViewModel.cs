/*
 * Serves as the common base for page view models, logging each view lifecycle step and handling
 * idle-session timeouts. If registration was requested in the constructor, the view model
 * subscribes to IdleSessionMessage on the main thread while the view is appearing. It drops that
 * subscription when the view disappears, so only a visible page reacts. Handling an idle session
 * shows a timeout HUD through an overridable async hook that is started without being awaited. The
 * class also exposes Title, IsBusy and BlurEffect as bindable properties, and it cancels a pending
 * CloseCompletionSource when the view is destroyed.
 */
using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using static Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class BasePageViewModel : MvxNavigationViewModel
    {
        protected ILogger _log { get;  }
        private IMvxMessenger _messenger;
        protected MvxSubscriptionToken _idleSessionToken;
        private bool _registerForIdleSessionMessages;
        
        public BasePageViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService, bool registerForIdleSessionMessages) 
            : base(logProvider, navigationService)
        {
            // Failures to resolve the logger are swallowed, so construction still goes on.
            try
            {
                _log = Mvx.IoCProvider.Resolve<ILogger>();
            }
            catch { }

            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            
            _registerForIdleSessionMessages = registerForIdleSessionMessages;
        }


        /// <summary>
        /// Anyone awaiting this source sees it cancelled if the view is destroyed before the source
        /// was completed.
        /// </summary>
        public TaskCompletionSource<object> CloseCompletionSource { get; set; }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            if (CloseCompletionSource != null
                && !CloseCompletionSource.Task.IsCompleted
                && !CloseCompletionSource.Task.IsFaulted)
                CloseCompletionSource?.TrySetCanceled();

            base.ViewDestroy(viewFinishing);
            _log.Debug($"{GetType().Name} ViewDestroy");
        }

        public override void ViewCreated()
        {
            base.ViewCreated();
            _log.Debug($"{GetType().Name} ViewCreated");
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();
            _log.Debug($"{GetType().Name} ViewAppearing");
            IApplication App = Mvx.IoCProvider.Resolve<IApplication>();
            // Session Timeout handling
            if (_registerForIdleSessionMessages)
            {
                // Disposing any earlier token first keeps repeated ViewAppearing calls from
                // stacking subscriptions. The tag is the concrete type name.
                _idleSessionToken?.Dispose();
                _idleSessionToken = _messenger.SubscribeOnMainThread<IdleSessionMessage>(HandleIdleSession, tag: GetType().Name);
            }

            // On Android, a timeout that happened while the app was away is handled as soon as the
            // page appears, and then StopTrackingSession is called on the application.
            if (Device.RuntimePlatform == Device.Android)
            {
                // App/Application resumed after session has timedout: -> handle IdleSession message immediately
                if (App.SessionHasTimedOut)
                {
                    HandleIdleSession(new IdleSessionMessage(this));
                    App.StopTrackingSession();
                }
            }
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            _log.Debug($"{GetType().Name} ViewAppeared");
        }

        public override void ViewDisappearing()
        {
            base.ViewDisappearing();
            _log.Debug($"{GetType().Name} ViewDisppearing");
            // Clearing the token ends the idle-session subscription while the page is hidden.
            _idleSessionToken?.Dispose();
            _idleSessionToken = null;
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            _log.Debug($"{GetType().Name} ViewDisappeared");
        }

        protected void RunAsync(Task task)
        {
            // Attaches a continuation that logs the exception only if the task faults. The task
            // itself is never awaited here.
            task.ContinueWith(t => _log.Error($"{t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void HandleIdleSession(IdleSessionMessage obj)
        {
            RunAsync(HandleIdleSessionAsync(obj));
        }

        /// <summary>
        /// Subclasses can override this hook to add work. The base version completes only after the
        /// HUD delay.
        /// </summary>
        protected virtual async Task HandleIdleSessionAsync(IdleSessionMessage obj)
        {
            await ShowIdleSessionHud();
        }

        private async Task ShowIdleSessionHud()
        {
            Mvx.IoCProvider.Resolve<IHud>().Show(AppResource.Hud_IdleSessionTimeout);
            // The delay makes the returned task finish 1500 ms after the HUD is shown.
            await Task.Delay(1500);
        }

        #region View related Properties (do not set session properties in this class

        private string _title = string.Empty;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }

        private BlurEffectStyle _blurEffect;
        public BlurEffectStyle BlurEffect
        {
            get { return _blurEffect; }
            set { SetProperty(ref _blurEffect, value); }
        }

        #endregion

    }
}
