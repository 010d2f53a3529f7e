using System;
using Cosmos.CalsaRo.Renderers.XForms.Data;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels.QuestionViewModels
{
    /// <summary>
    /// One option of a multiple choice or multiple answer question, as its radio button or check
    /// box shows it; the question hears of each change of selection.
    /// </summary>
    public class QuestionOptionViewModel : MvxNotifyPropertyChanged, ISelectable
    {
        readonly Action<QuestionOptionViewModel> _selectionChanged;
        bool _isSelected;

        public QuestionOptionViewModel(int index, string label, bool isSelected, Action<QuestionOptionViewModel> selectionChanged)
        {
            Index = index;
            Label = label;
            _isSelected = isSelected;
            _selectionChanged = selectionChanged;
        }

        /// <summary>
        /// The option's position in the question's options.
        /// </summary>
        public int Index { get; }

        public string Label { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                    _selectionChanged(this);
            }
        }
    }
}
