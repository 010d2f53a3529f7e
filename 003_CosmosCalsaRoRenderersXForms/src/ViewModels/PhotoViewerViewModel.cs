/*
 * Shows one image passed as raw bytes. The params object carries the data, Prepare copies it into
 * the bindable ImageData, and CloseCommand closes the page with the result 0.
 */
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class PhotoViewerViewModelParams
    {
        /// <summary>
        /// Only the constructor can set this, so the array reference is fixed once the params
        /// object is built.
        /// </summary>
        public byte[] ImageData { get; private set; }

        public PhotoViewerViewModelParams(byte[] imageData)
        {
            ImageData = imageData;
        }
    }

    /// <summary>
    /// Declared to return an int result; CloseCommand always returns 0.
    /// </summary>
    public class PhotoViewerViewModel : BasePageViewModel, IMvxViewModel<PhotoViewerViewModelParams, int>
    {
        private byte[] _imageData;
        private IMvxAsyncCommand _closeCommand;

        public PhotoViewerViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService, false)
        {
            
        }

        public void Prepare(PhotoViewerViewModelParams p)
        {
            ImageData = p.ImageData;
        }

        public byte[] ImageData
        {
            get => _imageData;
            set => SetProperty(ref _imageData, value);
        }

        public IMvxAsyncCommand
            CloseCommand =>
                _closeCommand ??= new MvxAsyncCommand(
                    async () => { await NavigationService.Close(this, 0); });
    }
}
