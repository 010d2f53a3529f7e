// Stand-in for MvvmCross (library not served here): the view presenter contract the navigation
// service hands requests to, and the presentation attribute plumbing a presenter dispatches on.
using System;
using System.Threading.Tasks;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;

namespace MvvmCross.Presenters
{
    /// <summary>
    /// Registered by the platform host; the navigation service resolves it for every show, close
    /// and presentation change.
    /// </summary>
    public interface IMvxViewPresenter
    {
        Task<bool> Show(MvxViewModelRequest request);
        Task<bool> Close(IMvxViewModel viewModel);
        Task<bool> ChangePresentation(MvxPresentationHint hint);
    }

    public class MvxPresentationAttributeAction
    {
        public Func<Type, IMvxPresentationAttribute, MvxViewModelRequest, Task<bool>> ShowAction { get; set; }

        public Func<IMvxViewModel, IMvxPresentationAttribute, Task<bool>> CloseAction { get; set; }
    }
}

namespace MvvmCross.Presenters.Attributes
{
    /// <summary>Marks an attribute that tells the presenter how to show a view.</summary>
    public interface IMvxPresentationAttribute
    {
    }
}
