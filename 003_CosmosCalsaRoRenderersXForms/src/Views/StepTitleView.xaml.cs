/*
 * Serves as the code-behind for a step header that shows the title and progress of the page it
 * sits in. When the binding context changes, it reads Title and Progress from the view model of a
 * QuestionsStepPage or IncludedChecklistsStepPage parent. It then listens for later Title changes
 * and sizes ProgressBox by the progress value. With any other parent, progress stays 0 and is
 * shown at the minimum.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using MvvmCross;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StepTitleView : ContentView
    {
		double _initialTitleFontSize;
		
		public StepTitleView()
        {
            InitializeComponent();
			
			// The size is captured after InitializeComponent, so the size set in XAML can be
			// restored for short titles.
			_initialTitleFontSize = TitleLabel.FontSize;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            double progress = 0;

			if (Parent is QuestionsStepPage stepPage)
            {
                OnTitlePropertyChanged(stepPage.ViewModel.Title);
                progress = stepPage.ViewModel.Progress;

                stepPage.ViewModel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "Title")
                        OnTitlePropertyChanged(stepPage.ViewModel.Title);
                };
            }
			else if (Parent is IncludedChecklistsStepPage includedChecklistsStepPage)
			{
				OnTitlePropertyChanged(includedChecklistsStepPage.ViewModel.Title);
                progress = includedChecklistsStepPage.ViewModel.Progress;

                includedChecklistsStepPage.ViewModel.PropertyChanged += (sender, e) =>
				{
					if (e.PropertyName == "Title")
						OnTitlePropertyChanged(includedChecklistsStepPage.ViewModel.Title);
				};
			}

            // Der Fortschrittsbalken ist kleiner als 4% wird 4% angezeigt
            if(progress < 0.04)
            {
                progress = 0.04;
            }
            // The clamped value becomes the rectangle's width. For example, 0.01 is applied as
            // 0.04, while 0.5 is applied unchanged.
            AbsoluteLayout.SetLayoutBounds(ProgressBox, new Rectangle(0.0, 0.0, progress, 1));
        }

		private void OnTitlePropertyChanged(string title)
		{
			// A title of 26 or more characters lowers the font size by 3 from the initial size,
			// and a null or shorter title restores it.
			if (title != null && title.Length > 25)
				TitleLabel.FontSize = _initialTitleFontSize - 3;
			else
				TitleLabel.FontSize = _initialTitleFontSize;
		}
    }
}
