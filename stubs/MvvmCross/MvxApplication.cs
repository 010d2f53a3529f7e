// Stand-in for MvvmCross (library not served here): the app object the platform host
// initializes and starts. RegisterAppStart registers an IMvxAppStart; the host resolves it after
// Initialize and Startup and calls Start, which navigates to the first view model.
using System.Threading.Tasks;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();
        Task Startup();
    }

    public interface IMvxAppStart
    {
        Task Start();
    }

    public class MvxApplication : IMvxApplication
    {
        public virtual void Initialize()
        {
        }

        public virtual Task Startup() => Task.CompletedTask;

        public virtual void Reset()
        {
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            Mvx.IoCProvider.RegisterSingleton<IMvxAppStart>(() => new MvxAppStart<TViewModel>());
        }

        private class MvxAppStart<TViewModel> : IMvxAppStart where TViewModel : IMvxViewModel
        {
            public Task Start() => Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<TViewModel>();
        }
    }
}
