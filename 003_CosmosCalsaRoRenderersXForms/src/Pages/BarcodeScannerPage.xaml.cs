/*
 * Runs a camera barcode scanner for its view model. Scanning and focus start when the page
 * appears, and a three-second timer refocuses and copies torch availability to the view model
 * while scanning lasts. Leaving the page turns the torch off and stops scanning.
 */
using System;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MyModalPresentation(NoHistory = true, WrapInNavigationPage = true, AllowNestedModals = true)]
    public partial class BarcodeScannerPage : MvxContentPage<BarcodeScannerViewModel>
    {
        public BarcodeScannerPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ScannerView.IsScanning = true;
            ScannerView.AutoFocus();

            // Returning false ends the timer, so it stops once OnDisappearing clears IsScanning.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (ScannerView.IsScanning)
                {
                    ScannerView.AutoFocus();
                    ViewModel.HasTorch = ScannerView.HasTorch;
                    return true;
                }
                
                return false;
            });
            
        }

        protected override void OnDisappearing()
        {
            // ToggleTorch flips the current state, so it is called only when a torch exists and is
            // lit.
            if (ScannerView.HasTorch && ScannerView.IsTorchOn)
            {
                ScannerView.ToggleTorch();
            }

            ScannerView.IsScanning = false;
            
            base.OnDisappearing();
        }

        private void Handle_ToggleTorchPressed(object sender, EventArgs e)
        {
            ScannerView.ToggleTorch();
        }
    }
}
