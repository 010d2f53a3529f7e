/*
 * Registers the Syncfusion license before InitializeComponent loads the compiled XAML. The start
 * and sleep overrides only call the base behaviour.
 */
using Syncfusion.Licensing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FormsApp : Application
	{
		public FormsApp ()
		{
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            InitializeComponent ();
        }

		protected override void OnStart ()
		{
            base.OnStart();
		}

		protected override void OnSleep ()
		{
            base.OnSleep();
		}
	}
}
