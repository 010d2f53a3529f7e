/*
 * Renders one checklist step as a modal page. When the binding context arrives, it walks the
 * step's questions and picks a view for each one by its view-model type. Each view is wrapped in a
 * QuestionContainerView bound to that question and appended to QuestionsStack. Back navigation
 * always ends at the view model's BackCommand. It can come from the hardware button, from a
 * toolbar item added on platforms other than iOS and Android, or from CustomBackButtonAction run
 * through GoingBack. BackButtonEnabled mirrors the view model's BackEnabled, and appearing and
 * disappearing are forwarded to the view model.
 */
using System;

using Cosmos.CalsaRo.Renderers.XForms.Resources;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels;
using Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels;
using Cosmos.CalsaRo.Renderers.XForms.Views;

using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxModalPresentation(WrapInNavigationPage = true, NoHistory = false, Animated = true)]
    public partial class QuestionsStepPage : MvxContentPage<StepViewModel>, Pages.IBackHandler
    {
        /// <summary>
        /// The constructor reads this once to decide whether to install CustomBackButtonAction, so
        /// a value changed after construction does not alter that choice.
        /// </summary>
        public static readonly BindableProperty EnableBackButtonOverrideProperty =
            BindableProperty.Create(propertyName: "EnableBackButtonOverride",
                returnType: typeof(bool),
                declaringType: typeof(QuestionsStepPage),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Here it is written only from OnViewModelSet, which keeps it equal to
        /// ViewModel.BackEnabled for bindings to use.
        /// </summary>
        public static readonly BindableProperty BackButtonEnabledProperty =
            BindableProperty.Create(propertyName: "BackButtonEnabled",
                returnType: typeof(bool),
                declaringType: typeof(QuestionsStepPage),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Stays null unless the constructor installs an override; GoingBack then does nothing.
        /// </summary>
        private Action _customBackButtonAction;

        public Action CustomBackButtonAction
        {
            get
            {
                return _customBackButtonAction;
            }

            set
            {
                _customBackButtonAction = value;
            }
        }

        public bool EnableBackButtonOverride
        {
            get
            {
                return (bool)GetValue(EnableBackButtonOverrideProperty);
            }

            set
            {
                SetValue(EnableBackButtonOverrideProperty, value);
            }
        }

        /// <summary>
        /// Entry point for Pages.IBackHandler; the installed action runs BackCommand only when
        /// CanExecute allows it.
        /// </summary>
        public void GoingBack()
        {
            this.CustomBackButtonAction?.Invoke();
        }

        public QuestionsStepPage()
        {
            InitializeComponent();

            // On iOS the default back button is hidden first and restored only when no override is
            // requested; with the override, the back title is set and the action routes through
            // BackCommand.
            if (Device.RuntimePlatform == Device.iOS)
            {
                NavigationPage.SetHasBackButton(this, false);

                if (this.EnableBackButtonOverride)
                {
                    NavigationPage.SetBackButtonTitle(this, Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Checklist_Back);
                    this.CustomBackButtonAction = () => {

                        if (this.ViewModel.BackCommand.CanExecute(null))
                        {
                            this.ViewModel.BackCommand.Execute(null);
                        }
                    };
                }
                else
                {
                    NavigationPage.SetHasBackButton(this, true);
                }
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                // Android leaves the navigation back button alone; the override only installs the
                // action.
                if (this.EnableBackButtonOverride)
                {
                    this.CustomBackButtonAction = () =>
                    {
                        if (this.ViewModel.BackCommand.CanExecute(null))
                        {
                            this.ViewModel.BackCommand.Execute(null);
                        }
                    };
                }
            }
            else
            {
                // Other platforms hide the navigation back button, and OnBindingContextChanged
                // adds a toolbar Back item in its place.
                NavigationPage.SetHasBackButton(this, false);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The binding context may not be a StepViewModel yet, so view building waits until one
            // is present.
            if (ViewModel == null)
            {
                return;
            }

            // Containers are added in the order of ViewModel.Questions.
            foreach (var qvm in ViewModel.Questions)
            {
                ContentView contentView = GetViewForQuestionViewModel(qvm);

                var containerView = new QuestionContainerView
                {
                    SupportingText = qvm.SupportingText,
                    ContainerContent = contentView,
                };

                // The container binds to the whole question, while the inner view may bind to
                // something narrower, such as an option group.
                containerView.BindingContext = qvm;

                QuestionsStack.Children.Add(containerView);
            }

            if (Device.RuntimePlatform != Device.iOS && Device.RuntimePlatform != Device.Android)
            {
                InsertBackToolbarButton();
            }
        }

        void InsertBackToolbarButton()
        {
            // The item runs BackCommand directly; inserting at index 0 places it ahead of any
            // toolbar items the page already has.
            var item = new ToolbarItem { Command = this.ViewModel.BackCommand, Text = Cosmos.CalsaRo.Renderers.XForms.Resources.AppResource.Checklist_Back};
            if (Device.RuntimePlatform == Device.UWP)
            {
                // On UWP the item gets an arrow icon and goes into the secondary toolbar area.
                item.Icon = "Assets/ic_arrow_back_white_24dp.png";
                item.Order = ToolbarItemOrder.Secondary;
            }
           
            this.ToolbarItems.Insert(0, item);
        }

        public bool BackButtonEnabled
        {
            get
            {
                return (bool)GetValue(BackButtonEnabledProperty);
            }

            set
            {
                SetValue(BackButtonEnabledProperty, value);
            }
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            // Copies the current value once; the handler then refreshes it only when BackEnabled
            // is reported as changed, ignoring other properties.
            this.BackButtonEnabled = ViewModel.BackEnabled;
              
            ViewModel.PropertyChanged += (sender, e) => {
                if (e.PropertyName == nameof(ViewModel.BackEnabled))
                {
                    this.BackButtonEnabled = ViewModel.BackEnabled;
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            if (ViewModel.BackCommand.CanExecute(null))
            {
                ViewModel.BackCommand.Execute(null);
            }

            // Returning true consumes the hardware back press, so the platform does not pop the
            // page; leaving happens only if BackCommand does it.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Lets the view model react each time the page becomes visible; OnDisappearing mirrors
            // this.
            this.ViewModel.ViewAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            this.ViewModel.ViewDisappearing();
        }

        /// <summary>
        /// Tests the runtime type in the order shown and returns the first match. A question that
        /// matches none gets an empty ContentView, so its container still shows supporting text but
        /// has no input.
        /// </summary>
        ContentView GetViewForQuestionViewModel(QuestionViewModel qvm)
        {
            if (qvm is MultiChoiceQuestionViewModel)
            {
                var vm = (MultiChoiceQuestionViewModel)qvm;

                // Multi-choice and multi-answer views bind to the question's option group rather
                // than to the question itself.
                return new MultiChoiceQuestionView
                {
                    BindingContext = vm.OptionGroup,
                };
            }

            if (qvm is MultiAnswerQuestionViewModel)
            {
                var vm = (MultiAnswerQuestionViewModel)qvm;

                return new MultiAnswerQuestionView
                {
                    BindingContext = vm.OptionGroup,
                };
            }

            if (qvm is DateTimeQuestionViewModel)
            {
                var vm = (DateTimeQuestionViewModel)qvm;

                ContentView view = null;

                // For example, PicksDate true and PicksTime false gives DateQuestionView; both
                // true, or both false, falls through to DateAndTimeQuestionView.
                if (vm.PicksDate && !vm.PicksTime)
                {
                    view = new DateQuestionView();
                }
                else if (vm.PicksTime && !vm.PicksDate)
                {
                    view = new TimeQuestionView();
                }
                else
                {
                    view = new DateAndTimeQuestionView();
                }

                view.BindingContext = vm;
                
                return view;
            }

            if (qvm is FreeTextQuestionViewModel)
            {
                var vm = (FreeTextQuestionViewModel)qvm;

                ContentView view = null;

                // IsMultiline chooses the multi-line view; either choice is bound to the same
                // FreeTextQuestionViewModel.
                if (vm.IsMultiline)
                {
                    view = new MultiLineTextQuestionView();

                    ((MultiLineTextQuestionView)view).OnEditCompleted += (sender, e) =>
                    {
                    };
                }
                else
                {
                    view = new SingleLineTextQuestionView();
                }

                view.BindingContext = vm;

                return view;
            }

            if (qvm is BarcodeQuestionViewModel)
            {
                var vm = (BarcodeQuestionViewModel)qvm;

                return new BarcodeQuestionView
                {
                    BindingContext = vm,
                };
            }

            if (qvm is TemperatureQuestionViewModel)
            {
                var vm = (TemperatureQuestionViewModel)qvm;

                return new TemperatureQuestionView
                {
                    BindingContext = vm,
                };
            }

            if (qvm is OilQualityQuestionViewModel)
            {
                var vm = (OilQualityQuestionViewModel)qvm;

                return new OilQualityQuestionView
                {
                    BindingContext = vm,
                };
            }

            if (qvm is StopwatchQuestionViewModel)
            {
                var vm = (StopwatchQuestionViewModel)qvm;

                return new StopwatchQuestionView()
                {
                    BindingContext = vm
                };
            }

            // Fallback for question types without a dedicated view.
            return new ContentView();
        }
    }
}
