// Stand-in for Syncfusion.Licensing and Syncfusion.SfChart.XForms (libraries not served here).
// Nothing validates the licence key, so the product stays unlicensed. No chart
// is drawn by any page yet: SfChart is an empty placeholder view so the namespace exists.
using Xamarin.Forms;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string key)
        {
            Serilog.Log.Information("Syncfusion licence key registered; it is not validated here, so the product stays unlicensed");
        }
    }
}

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : View
    {
    }
}
