/*
 * Serves as the view model for a barcode scanning page that is opened with an empty parameter
 * object and closes itself, returning the scanned text as a string, or null on cancel. Both
 * commands end in Close, which sends the navigation close to the main thread. A flag cleared by
 * Prepare and set by CloseWithResult keeps a second scan result from closing the page again.
 */
using System;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;
using ZXing;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
	public class BarcodeScannerViewModelParams
	{

    }

	public class BarcodeScannerViewModel : BasePageViewModel,
		IMvxViewModel<BarcodeScannerViewModelParams, string>,
		IMvxViewModelResult<string>
	{
		bool _gotResult = false;
		
		public BarcodeScannerViewModel(IMvxLogProvider logProvider, 
									   IMvxNavigationService navigationService) 
											: base(logProvider, navigationService, false)
		{
			
		}

        public void Prepare(BarcodeScannerViewModelParams parameter)
        { 
            _gotResult = false;
        }
        
		IMvxCommand<Result> _scanResultCommand;
		public IMvxCommand<Result> ScanResultCommand
		{
			get
			{
				return _scanResultCommand ??
					   (_scanResultCommand = new MvxCommand<Result>((arg) => 
					   {
						   CloseWithResult(arg);
					   }));
			}
		}
		
		IMvxCommand _cancelCommand;
		public IMvxCommand CancelCommand
		{
			get 
			{
				return _cancelCommand ??
					   (_cancelCommand = new MvxCommand(() => 
					   {
						   Close(null);
					   }));
			}
		}
		
		bool _hasTorch;
		public bool HasTorch
		{
			get { return _hasTorch; }
			set { SetProperty(ref _hasTorch, value); }
		}
		
		public void CloseWithResult(Result result)
		{
			// Once a result with text has been accepted, later scan callbacks are ignored, so the
			// close is not requested twice.
			if (_gotResult)
				return;
			
			// A null or empty-text result still closes the page with null text, but it leaves the
			// flag clear.
			if (result != null && !string.IsNullOrEmpty(result.Text))
				_gotResult = true;
				
			Close(result);
		}
		
		public void Close(Result result)
		{
			
			Device.BeginInvokeOnMainThread(async() =>
			{
				await this.NavigationService.Close(this, result?.Text);
			});
		}
	}
}
