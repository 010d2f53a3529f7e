/*
 * A custom MvvmCross Forms page presenter that changes how pages are pushed, how modals are shown
 * and how master-detail pages are hosted. It registers the custom modal attribute so that it is
 * handled by the stock modal show and close logic. It also handles a hint that closes all modals.
 * In PushOrReplacePage, pages marked for nested modals are pushed onto an existing
 * NavigationPage's modal stack. A "NoAnimation" presentation value sets the _pushHack flag in
 * ShowModal, which makes a push inside PushOrReplacePage insert the page instead of animating it.
 * ShowModal clears the flag once the base call returns.
 */
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Exceptions;
using MvvmCross.Forms.Presenters;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms {
    public class MyFormsPagePresenter : MvxFormsPagePresenter {
        /// <summary>
        /// Set only by ShowModal. While it is set, the next history push inserts the page instead
        /// of pushing it, and that push clears the flag.
        /// </summary>
        private bool _pushHack;
        public MyFormsPagePresenter(IMvxFormsViewPresenter platformPresenter) : base(platformPresenter) { }

        public override void RegisterAttributeTypes() {
            base.RegisterAttributeTypes();
            // The cast works because MyModalPresentationAttribute derives from
            // MvxModalPresentationAttribute. As a result, the overridden ShowModal below also runs
            // for the custom attribute.
            AttributeTypesToActionsDictionary.Add(typeof(MyModalPresentationAttribute),
                new MvxPresentationAttributeAction() {
                    ShowAction = (view, attribute, request) => {
                        return ShowModal(view, (MvxModalPresentationAttribute) attribute, request);
                    },
                    CloseAction = (viewModel, attribute) => {
                        return CloseModal(viewModel, (MvxModalPresentationAttribute) attribute);
                    }
                });
        }
        public override async Task PushOrReplacePage(Page rootPage, Page page,
            MvxPagePresentationAttribute attribute) {

            // This nested-modal path needs all four conditions at once. A missing one, for example
            // NoHistory being false, sends the page through the normal branch below.
            if (attribute is MyModalPresentationAttribute myAttrib &&
                myAttrib.AllowNestedModals && attribute.WrapInNavigationPage &&
                attribute.NoHistory) {
                // if le rootpage(?) is another modalpage then push it into that modal stack
                if (rootPage == null)
                    rootPage = FormsApplication.MainPage;
                // If no NavigationPage is found, the modal is pushed on the root page's own
                // navigation instead.
                var nestedNav = GetPageOfType<NavigationPage>(rootPage);
                // The page is always wrapped in a fresh NavigationPage, so the modal gets its own
                // navigation stack on top of the stack that is found.
                await (nestedNav?.Navigation ?? rootPage.Navigation).PushModalAsync(
                          new NavigationPage(page),
                          attribute.Animated);
            } else {

                if (rootPage == null)
                    rootPage = FormsApplication.MainPage;
                var navigation = GetPageOfType<NavigationPage>(rootPage);
                if (attribute.WrapInNavigationPage) {
                    // When the found NavigationPage currently shows another NavigationPage, the
                    // call recurses with that inner one as root, so the push reaches the innermost
                    // stack.
                    if (navigation?.CurrentPage is NavigationPage navPage) {
                        await PushOrReplacePage(navPage, page, attribute);
                        return;
                    }
                }

                if (attribute.WrapInNavigationPage) {
                    if (navigation == null) {
                        // If no NavigationPage is found below the root, the root's own parent
                        // NavigationPage is used, if it has one.
                        if (rootPage?.Parent is NavigationPage parentNav)
                            navigation = parentNav;
                    }

                    // When there is no usable navigation or NoHistory is set, the page is wrapped
                    // and replaces the root, so any earlier back stack is dropped.
                    if (navigation == null || attribute.NoHistory) {
                        var navigationPage = CreateNavigationPage(page);
                        ReplacePageRoot(rootPage, navigationPage, attribute);
                    } else {
                        if (_pushHack) {
                            // This is the top page of the last modal's own navigation stack.
                            // Inserting the new page before it places the page underneath without
                            // a push animation.
                            Page beforePage = navigation?.Navigation?.ModalStack?.LastOrDefault()
                                ?.Navigation?.NavigationStack?.LastOrDefault();
                            navigation.Navigation.InsertPageBefore(page, beforePage);
                            // Clearing the flag here limits it to one insertion, even if ShowModal
                            // pushes more pages.
                            _pushHack = false;
                        } else {
                            await navigation.PushAsync(page, attribute.Animated);
                        }
                    }
                } else {
                    ReplacePageRoot(rootPage, page, attribute);
                }
            }
        }
        public override async Task<bool> ChangePresentation(MvxPresentationHint hint) {
            // The custom hint is handled here and reports success. Every other hint goes to the
            // base presenter.
            if (hint is CloseAllModalsPresentationHint closeAllModals) {
                await CloseAllModals(closeAllModals.Animated);
                return true;
            }
            return await base.ChangePresentation(hint);
        }
        public override async Task<bool> ShowModal(System.Type view,
            MvxModalPresentationAttribute attribute,
            MvxViewModelRequest request) {

            // Only the key's presence matters, so any value stored under "NoAnimation" turns off
            // animation on this attribute instance.
            if (request.PresentationValues != null &&
                request.PresentationValues.ContainsKey("NoAnimation")) {
                attribute.Animated = false;
                _pushHack = true;
            }

            var retVal = await base.ShowModal(view, attribute, request);
            // The flag is reset even when no push used it, so later navigations push normally.
            _pushHack = false;
            return retVal;
        }
        public override async Task<bool> ShowMasterDetailPage(System.Type view,
            MvxMasterDetailPagePresentationAttribute attribute, MvxViewModelRequest request) {

            var page = await CloseAndCreatePage(view, request, attribute);
            // For a root position, the created page must itself be a MasterDetailPage. A missing
            // Master or Detail gets a placeholder ContentPage; for example, an empty Title gives
            // the placeholder the title "MvxMasterDetailPage".
            if (attribute.Position == MasterDetailPosition.Root) {
                if (page is MasterDetailPage m) {
                    if (m.Master == null) {
                        m.Master = CreateContentPage().Build(cp => {
                            cp.Title = !string.IsNullOrEmpty(attribute.Title) ?
                                attribute.Title : nameof(MvxMasterDetailPage);
                        });
                    }

                    if (m.Detail == null) {
                        m.Detail = CreateContentPage().Build(cp => {
                            cp.Title = !string.IsNullOrEmpty(attribute.Title) ? attribute.Title : nameof(MvxMasterDetailPage);
                        });
                    }

                    PushOrReplacePage(FormsApplication.MainPage, m, attribute);
                } else {
                    throw new MvxException("A root page should be of type MasterDetailPage");
                }
            } else {
                // For Master or Detail positions, an existing host is reused. Otherwise a host is
                // built with a placeholder Master and an empty Detail, then installed as root with
                // the caller's WrapInNavigationPage and NoHistory settings.
                var masterDetailHost = GetPageOfType<MasterDetailPage>(default);
                if (masterDetailHost == null) {
                    masterDetailHost = CreateMasterDetailPage();
                    if (!string.IsNullOrWhiteSpace(attribute.Icon))
                        masterDetailHost.Icon = (FileImageSource)attribute.Icon;
                    masterDetailHost.MasterBehavior = MasterBehavior.SplitOnPortrait;
                    masterDetailHost.Master = CreateContentPage().Build(cp => {
                        cp.Title = !string.IsNullOrWhiteSpace(attribute.Title) ? attribute.Title :
                            nameof(MvxMasterDetailPage);
                    });

                    masterDetailHost.Detail = CreateContentPage();
                    var rootAttribute = new MvxMasterDetailPagePresentationAttribute(MasterDetailPosition.Detail) {
                        Position = MasterDetailPosition.Root,
                        WrapInNavigationPage = attribute.WrapInNavigationPage,
                        NoHistory = attribute.NoHistory,
                    };
                    await PushOrReplacePage(FormsApplication.MainPage, masterDetailHost, rootAttribute);
                }

                // The new page is pushed or replaced with the chosen child page as the root.
                if (attribute.Position == MasterDetailPosition.Master)  
                    await PushOrReplacePage(masterDetailHost.Master, page, attribute);
                else  
                    await PushOrReplacePage(masterDetailHost.Detail, page, attribute);
            }
            return true;
        }
    }
}
