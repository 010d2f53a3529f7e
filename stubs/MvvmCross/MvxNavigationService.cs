// Stand-in for MvvmCross (library not served here): navigation builds the view model through the
// IoC container (constructor injection), prepares it with the parameter, awaits Initialize, then
// has the registered IMvxViewPresenter show its view on the UI thread. A navigation that expects a
// result waits for Close<TResult>, or gets the default value when the view goes without one.
using System;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel;
        Task<bool> Navigate(Type viewModelType);
        Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter>;
        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>;
        Task<bool> Close(IMvxViewModel viewModel);
        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
        Task<bool> ChangePresentation(MvxPresentationHint hint);
    }

    internal class MvxNavigationService : IMvxNavigationService
    {
        private static IMvxViewPresenter Presenter => Mvx.IoCProvider.Resolve<IMvxViewPresenter>();

        public Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel =>
            Navigate(typeof(TViewModel));

        public Task<bool> Navigate(Type viewModelType) =>
            Show(viewModelType, viewModel => { }, null);

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter> =>
            Show(typeof(TViewModel), viewModel => ((TViewModel)viewModel).Prepare(param), presentationBundle);

        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var closed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var shown = await Show(typeof(TViewModel), viewModel =>
            {
                ((TViewModel)viewModel).CloseCompletionSource = closed;
                ((TViewModel)viewModel).Prepare(param);
            }, null);
            if (!shown)
                return default;
            try
            {
                return await closed.Task is TResult result ? result : default;
            }
            catch (OperationCanceledException)
            {
                return default;
            }
        }

        public Task<bool> Close(IMvxViewModel viewModel) =>
            MvxMainThread.RunAsync(() => Presenter.Close(viewModel));

        public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
        {
            // The result is set before the view closes, so the view's teardown finds it complete.
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return Close(viewModel);
        }

        public Task<bool> ChangePresentation(MvxPresentationHint hint) =>
            MvxMainThread.RunAsync(() => Presenter.ChangePresentation(hint));

        private async Task<bool> Show(Type viewModelType, Action<IMvxViewModel> prepare, IMvxBundle presentationBundle)
        {
            var viewModel = (IMvxViewModel)Mvx.Container.IoCConstruct(viewModelType);
            prepare(viewModel);
            await viewModel.Initialize();
            var request = new MvxViewModelRequest(viewModelType, presentationBundle?.Data) { ViewModelInstance = viewModel };
            return await MvxMainThread.RunAsync(() => Presenter.Show(request));
        }
    }
}
