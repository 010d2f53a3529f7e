// Stand-in for MvvmCross.Forms' Android platform (MvxFormsAppCompatActivity, MvxFormsAndroidSetup):
// the activity's OnCreate makes Forms ready, has the setup register the Forms presenter (the app's
// setup makes it), initialises the MvvmCross app and creates the Forms application; the app's
// Startup and its registered app start (which shows the first view model's page) then run on the
// main thread, once OnCreate has returned.
using Android.OS;
using MvvmCross.Forms.Presenters;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross.Forms.Platforms.Android.Core
{
    public abstract class MvxFormsAndroidSetup<TApplication, TFormsApplication>
        where TApplication : class, IMvxApplication, new()
        where TFormsApplication : Application, new()
    {
        public TApplication App { get; private set; }

        public TFormsApplication FormsApplication { get; private set; }

        /// <summary>The presenter first, then the app, then the Forms application.</summary>
        public void Initialize()
        {
            var presenter = CreateFormsPagePresenter(new MvxFormsAndroidViewPresenter());
            Mvx.IoCProvider.RegisterSingleton<IMvxFormsPagePresenter>(() => presenter);
            Mvx.IoCProvider.RegisterSingleton<IMvxViewPresenter>(() => presenter);
            App = new TApplication();
            App.Initialize();
            FormsApplication = new TFormsApplication();
            presenter.FormsApplication = FormsApplication;
        }

        protected abstract IMvxFormsPagePresenter CreateFormsPagePresenter(IMvxFormsViewPresenter viewPresenter);

        class MvxFormsAndroidViewPresenter : IMvxFormsViewPresenter
        {
        }
    }
}

namespace MvvmCross.Forms.Platforms.Android.Views
{
    using MvvmCross.Forms.Platforms.Android.Core;
    using Xamarin.Forms.Platform.Android;

    public class MvxFormsAppCompatActivity<TSetup, TApplication, TFormsApplication> : FormsAppCompatActivity
        where TSetup : MvxFormsAndroidSetup<TApplication, TFormsApplication>, new()
        where TApplication : class, IMvxApplication, new()
        where TFormsApplication : Application, new()
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // The app and its pages need Forms' platform, so Forms is ready before the setup runs;
            // the app's own Forms.Init later changes nothing.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            var setup = new TSetup();
            setup.Initialize();
            LoadApplication(setup.FormsApplication);
            Looper.MainLooper.Post(() => RunAppStart(setup.App));
        }

        // Runs on the main thread's loop, so a failure surfaces there as it would crash the app.
        async void RunAppStart(TApplication app)
        {
            await app.Startup();
            await Mvx.IoCProvider.Resolve<IMvxAppStart>().Start();
        }
    }
}
