/*
 * Shows the photo bytes held by the view model in the page's image, opened as a modal over the
 * current step.
 */
using System.IO;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using MvvmCross.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    /// <summary>
    /// One question's photo, full size, opened over the checklist step; Close returns to it.
    /// </summary>
    [MyModalPresentation(NoHistory = true, WrapInNavigationPage = true, AllowNestedModals = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoViewerPage : MvxContentPage<PhotoViewerViewModel>
    {
        public PhotoViewerPage()
        {
            InitializeComponent();
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();
            var imageData = ViewModel.ImageData;
            // The factory makes a new MemoryStream on every call, so the image can be read again
            // from the start; null bytes leave the image empty.
            photo.Source = imageData == null ? null : ImageSource.FromStream(() => new MemoryStream(imageData));
        }
    }
}
