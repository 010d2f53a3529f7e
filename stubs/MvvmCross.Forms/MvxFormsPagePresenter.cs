// Stand-in for MvvmCross.Forms (library not served here): the presenter that puts each view
// model's page on the Forms application's page stack as the page's presentation attribute says: a
// modal, or where the app's subclass places master/detail pages and pushes onto navigation pages
// (ShowMasterDetailPage, PushOrReplacePage); NoHistory replaces instead of stacking. With no
// platform renderers to do it, the presenter also tells the page on top that it appears (and the
// one it covers that it disappears), and calls ViewDestroy on the view model of every page that
// leaves the stack, however it left.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Exceptions;
using MvvmCross.Forms.Base;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross.Forms.Presenters
{
    /// <summary>The platform side of the presenter, handed to the page presenter by the setup.</summary>
    public interface IMvxFormsViewPresenter
    {
    }

    public interface IMvxFormsPagePresenter : IMvxViewPresenter
    {
        /// <summary>Set by the platform host once it has created the Forms application.</summary>
        Application FormsApplication { get; set; }

        /// <summary>The pages on show, from the main page up to the top modal's top page.</summary>
        IEnumerable<Page> CurrentPageTree { get; }
    }

    public static class MvxPresenterExtensions
    {
        public static T Build<T>(this T element, Action<T> build)
        {
            build(element);
            return element;
        }
    }

    public abstract class MvxFormsPagePresenter : IMvxFormsPagePresenter
    {
        private IDictionary<Type, MvxPresentationAttributeAction> _actions;
        private Application _formsApplication;
        private Page _visiblePage;
        private int _operations;
        private readonly List<Page> _removedPages = new List<Page>();
        private readonly ConditionalWeakTable<Page, object> _destroyedPages = new ConditionalWeakTable<Page, object>();

        protected MvxFormsPagePresenter(IMvxFormsViewPresenter platformPresenter)
        {
        }

        public Application FormsApplication
        {
            get => _formsApplication;
            set
            {
                if (_formsApplication != null)
                {
                    _formsApplication.ModalPushed -= OnModalPushed;
                    _formsApplication.ModalPopped -= OnModalPopped;
                    _formsApplication.DescendantRemoved -= OnDescendantRemoved;
                }
                _formsApplication = value;
                if (value != null)
                {
                    value.ModalPushed += OnModalPushed;
                    value.ModalPopped += OnModalPopped;
                    value.DescendantRemoved += OnDescendantRemoved;
                }
            }
        }

        public IDictionary<Type, MvxPresentationAttributeAction> AttributeTypesToActionsDictionary
        {
            get
            {
                if (_actions == null)
                {
                    _actions = new Dictionary<Type, MvxPresentationAttributeAction>();
                    RegisterAttributeTypes();
                }
                return _actions;
            }
        }

        public IEnumerable<Page> CurrentPageTree
        {
            get
            {
                var tree = new List<Page>();
                foreach (var root in new[] { FormsApplication?.MainPage }.Concat(ModalStack))
                {
                    for (var page = root; page != null; page = ShownChild(page))
                        tree.Add(page);
                }
                return tree;
            }
        }

        public virtual void RegisterAttributeTypes()
        {
            AttributeTypesToActionsDictionary.Add(typeof(MvxContentPagePresentationAttribute), new MvxPresentationAttributeAction
            {
                ShowAction = (view, attribute, request) => ShowContentPage(view, (MvxContentPagePresentationAttribute)attribute, request),
                CloseAction = (viewModel, attribute) => ClosePage(viewModel, (MvxPagePresentationAttribute)attribute)
            });
            AttributeTypesToActionsDictionary.Add(typeof(MvxModalPresentationAttribute), new MvxPresentationAttributeAction
            {
                ShowAction = (view, attribute, request) => ShowModal(view, (MvxModalPresentationAttribute)attribute, request),
                CloseAction = (viewModel, attribute) => CloseModal(viewModel, (MvxModalPresentationAttribute)attribute)
            });
            AttributeTypesToActionsDictionary.Add(typeof(MvxMasterDetailPagePresentationAttribute), new MvxPresentationAttributeAction
            {
                ShowAction = (view, attribute, request) => ShowMasterDetailPage(view, (MvxMasterDetailPagePresentationAttribute)attribute, request),
                CloseAction = (viewModel, attribute) => ClosePage(viewModel, (MvxPagePresentationAttribute)attribute)
            });
        }

        Task<bool> IMvxViewPresenter.Show(MvxViewModelRequest request) => Run(() =>
        {
            var view = MvxViewLookup.GetViewType(request.ViewModelType)
                       ?? throw new MvxException($"No page found for {request.ViewModelType.Name}");
            var attribute = PresentationAttribute(view);
            return ActionFor(attribute).ShowAction(view, attribute, request);
        });

        Task<bool> IMvxViewPresenter.Close(IMvxViewModel viewModel) => Run(() =>
        {
            var page = FindPage(viewModel);
            if (page == null)
                return Task.FromResult(false);
            var attribute = PresentationAttribute(page.GetType());
            return ActionFor(attribute).CloseAction(viewModel, attribute);
        });

        Task<bool> IMvxViewPresenter.ChangePresentation(MvxPresentationHint hint) => Run(() => ChangePresentation(hint));

        public virtual async Task<bool> ChangePresentation(MvxPresentationHint hint)
        {
            switch (hint)
            {
                case MvxPopToRootPresentationHint popToRoot:
                    await CloseAllModals(popToRoot.Animated);
                    foreach (var navigationPage in AllPages(FormsApplication.MainPage).OfType<NavigationPage>().ToList())
                        await navigationPage.PopToRootAsync(popToRoot.Animated);
                    return true;
                case MvxPopPresentationHint pop:
                    return await PopTo(pop.ViewModelToPopTo, pop.Animated);
                default:
                    return false;
            }
        }

        public virtual async Task<bool> ShowModal(Type view, MvxModalPresentationAttribute attribute, MvxViewModelRequest request)
        {
            var page = await CloseAndCreatePage(view, request, attribute);
            var topModal = ModalStack.LastOrDefault();
            // A wrapped modal over an open modal goes into that modal's navigation.
            if (topModal != null && attribute.WrapInNavigationPage)
                await PushOrReplacePage(topModal, page, attribute);
            else
                await FormsApplication.MainPage.Navigation.PushModalAsync(
                    attribute.WrapInNavigationPage ? CreateNavigationPage(page) : page, attribute.Animated);
            return true;
        }

        public virtual Task<bool> CloseModal(IMvxViewModel viewModel, MvxModalPresentationAttribute attribute) =>
            ClosePage(viewModel, attribute);

        public virtual async Task CloseAllModals(bool animated = true)
        {
            while (ModalStack.Any())
                await FormsApplication.MainPage.Navigation.PopModalAsync(animated);
        }

        public abstract Task<bool> ShowMasterDetailPage(Type view, MvxMasterDetailPagePresentationAttribute attribute, MvxViewModelRequest request);

        /// <summary>Puts the page in or on top of rootPage (the main page when null).</summary>
        public abstract Task PushOrReplacePage(Page rootPage, Page page, MvxPagePresentationAttribute attribute);

        /// <summary>
        /// The first page of the type found from rootPage (the main page when null) down through
        /// the navigation pages' current pages and the master/detail pages' details.
        /// </summary>
        public virtual TPage GetPageOfType<TPage>(Page rootPage = null) where TPage : Page
        {
            for (var page = rootPage ?? FormsApplication?.MainPage; page != null; page = ShownChild(page))
            {
                if (page is TPage match)
                    return match;
            }
            return null;
        }

        public virtual NavigationPage CreateNavigationPage(Page root) => new NavigationPage(root);

        public virtual ContentPage CreateContentPage() => new ContentPage();

        public virtual MasterDetailPage CreateMasterDetailPage() => new MvxMasterDetailPage();

        /// <summary>
        /// Puts page where existingPage is: as the main page, as the master or detail of its
        /// master/detail page, in its place in the modal stack, or in place of the navigation page
        /// holding it. The page it replaces is closed.
        /// </summary>
        public virtual async Task ReplacePageRoot(Page existingPage, Page page, MvxPagePresentationAttribute attribute)
        {
            if (existingPage == null || existingPage == FormsApplication.MainPage)
            {
                FormsApplication.MainPage = page;
                if (existingPage != null)
                    PageRemoved(existingPage);
            }
            else if (existingPage.Parent is MasterDetailPage masterDetail)
            {
                if (masterDetail.Master == existingPage)
                {
                    // Forms requires a title on the master page.
                    if (string.IsNullOrEmpty(page.Title))
                        page.Title = existingPage.Title;
                    masterDetail.Master = page;
                }
                else
                {
                    masterDetail.Detail = page;
                }
            }
            else if (ModalStack.Contains(existingPage))
            {
                while (ModalStack.Contains(existingPage))
                    await FormsApplication.MainPage.Navigation.PopModalAsync(false);
                await FormsApplication.MainPage.Navigation.PushModalAsync(page, attribute.Animated);
            }
            else if (existingPage.Parent is NavigationPage navigationPage)
            {
                await ReplacePageRoot(navigationPage, page, attribute);
            }
        }

        /// <summary>
        /// Creates the page for the request with its view model as binding context. The page that
        /// it later replaces is closed by the replacement.
        /// </summary>
        public virtual Task<Page> CloseAndCreatePage(Type view, MvxViewModelRequest request, MvxPagePresentationAttribute attribute)
        {
            var page = (Page)Activator.CreateInstance(view);
            page.BindingContext = request.ViewModelInstance;
            request.ViewModelInstance?.ViewCreated();
            return Task.FromResult(page);
        }

        private async Task<bool> ShowContentPage(Type view, MvxContentPagePresentationAttribute attribute, MvxViewModelRequest request)
        {
            var page = await CloseAndCreatePage(view, request, attribute);
            await PushOrReplacePage(FormsApplication.MainPage, page, attribute);
            return true;
        }

        /// <summary>
        /// Pops or removes the page from its navigation page; a page at the root of a modal
        /// closes that modal (and any above it). A root page outside the modals stays.
        /// </summary>
        private async Task<bool> ClosePage(IMvxViewModel viewModel, MvxPagePresentationAttribute attribute)
        {
            var page = FindPage(viewModel);
            if (page == null)
                return false;
            if (page.Parent is NavigationPage navigationPage && navigationPage.RootPage != page)
            {
                if (navigationPage.Navigation.NavigationStack.LastOrDefault() == page)
                    await navigationPage.PopAsync(attribute.Animated);
                else
                    navigationPage.Navigation.RemovePage(page);
                return true;
            }
            var modal = ModalStack.LastOrDefault(m => AllPages(m).Contains(page));
            if (modal == null)
                return false;
            while (ModalStack.Contains(modal))
                await FormsApplication.MainPage.Navigation.PopModalAsync(attribute.Animated);
            return true;
        }

        /// <summary>
        /// Pops back to the topmost page whose view model is of the type, closing the modals above
        /// the one holding it. Nothing changes when no such page is on show.
        /// </summary>
        private async Task<bool> PopTo(Type viewModelType, bool animated)
        {
            var roots = new[] { FormsApplication.MainPage }.Concat(ModalStack).ToList();
            for (var i = roots.Count - 1; i >= 0; i--)
            {
                var target = AllPages(roots[i]).LastOrDefault(p => p.BindingContext?.GetType() == viewModelType);
                if (target == null)
                    continue;
                while (ModalStack.Count > i)
                    await FormsApplication.MainPage.Navigation.PopModalAsync(animated);
                if (target.Parent is NavigationPage navigationPage)
                {
                    var above = navigationPage.Navigation.NavigationStack.SkipWhile(p => p != target).Skip(1).ToList();
                    foreach (var page in above.Take(above.Count - 1))
                        navigationPage.Navigation.RemovePage(page);
                    if (above.Any())
                        await navigationPage.PopAsync(animated);
                }
                return true;
            }
            return false;
        }

        private IReadOnlyList<Page> ModalStack =>
            FormsApplication?.MainPage?.Navigation.ModalStack ?? (IReadOnlyList<Page>)Array.Empty<Page>();

        private static Page ShownChild(Page page) => page switch
        {
            NavigationPage navigationPage => navigationPage.Navigation.NavigationStack.LastOrDefault(),
            MasterDetailPage masterDetail => masterDetail.Detail,
            _ => null
        };

        private static IEnumerable<Page> AllPages(Page root)
        {
            if (root == null)
                yield break;
            yield return root;
            var children = root switch
            {
                NavigationPage navigationPage => navigationPage.Navigation.NavigationStack,
                MasterDetailPage masterDetail => new[] { masterDetail.Master, masterDetail.Detail },
                _ => Enumerable.Empty<Page>()
            };
            foreach (var page in children.SelectMany(AllPages))
                yield return page;
        }

        private Page FindPage(IMvxViewModel viewModel) =>
            new[] { FormsApplication?.MainPage }.Concat(ModalStack).SelectMany(AllPages)
                .LastOrDefault(p => p is MvxContentPage && p.BindingContext == viewModel);

        private static MvxPagePresentationAttribute PresentationAttribute(Type view) =>
            view.GetCustomAttributes(typeof(MvxPagePresentationAttribute), true).Cast<MvxPagePresentationAttribute>().FirstOrDefault()
            ?? new MvxContentPagePresentationAttribute { WrapInNavigationPage = true };

        private MvxPresentationAttributeAction ActionFor(IMvxPresentationAttribute attribute)
        {
            for (var type = attribute.GetType(); type != null; type = type.BaseType)
            {
                if (AttributeTypesToActionsDictionary.TryGetValue(type, out var action))
                    return action;
            }
            throw new MvxException($"No presentation action registered for {attribute.GetType().Name}");
        }

        /// <summary>
        /// Page changes made inside a presenter call are settled when the outermost call ends.
        /// </summary>
        private async Task<bool> Run(Func<Task<bool>> operation)
        {
            _operations++;
            try
            {
                return await operation();
            }
            finally
            {
                if (--_operations == 0)
                    Settle();
            }
        }

        // A page that pushes a modal itself covers the page on top, as the presenter's own do.
        private void OnModalPushed(object sender, ModalPushedEventArgs e)
        {
            if (_operations == 0)
                Settle();
        }

        private void OnModalPopped(object sender, ModalPoppedEventArgs e) => PageRemoved(e.Modal);

        private void OnDescendantRemoved(object sender, ElementEventArgs e)
        {
            if (e.Element is Page page)
                PageRemoved(page);
        }

        private void PageRemoved(Page page)
        {
            _removedPages.Add(page);
            if (_operations == 0)
                Settle();
        }

        /// <summary>
        /// Tells the page now on top that it appears and the one it replaced that it disappears,
        /// then destroys the view models of the pages that left.
        /// </summary>
        private void Settle()
        {
            var top = CurrentPageTree.LastOrDefault();
            if (top != _visiblePage)
            {
                var previous = _visiblePage;
                _visiblePage = top;
                previous?.SendDisappearing();
                top?.SendAppearing();
            }
            var removed = _removedPages.SelectMany(AllPages).ToList();
            _removedPages.Clear();
            foreach (var page in removed.Where(p => p is MvxContentPage && _destroyedPages.TryAdd(p, null)))
                (page.BindingContext as IMvxViewModel)?.ViewDestroy();
        }
    }
}
