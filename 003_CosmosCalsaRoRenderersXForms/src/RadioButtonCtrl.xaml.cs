/*
 * Builds a radio-style option view that, unless read-only, attaches a single-tap recognizer to its
 * grid. A tap marks the bound ISelectable as selected. Only when the option was previously
 * unselected does the tap also animate the selected image and raise SelectionChanged. Setting
 * IsReadOnly rebuilds the recognizers, so read-only mode removes tapping and disables both images.
 */
using System;
using Cosmos.CalsaRo.Renderers.XForms.Converters;
using Cosmos.CalsaRo.Renderers.XForms.Data;
using Cosmos.CalsaRo.Renderers.XForms.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public partial class RadioButtonCtrl : ContentView
    {
        private bool _isReadOnly;

        public event SelectedItemHandler SelectionChanged;

        public RadioButtonCtrl()
        {
            InitializeComponent();
            InitTapGestures();
        }

        public RadioButtonCtrl(bool readOnly)
        {
            InitializeComponent();
            // The flag must be set before InitTapGestures, because that call decides whether any
            // recognizer is attached.
            _isReadOnly = readOnly;
            InitTapGestures();
        }

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                _isReadOnly = value;
                // Reapplies the mode so that toggling it at runtime adds or removes the tap
                // handler.
                InitTapGestures();
            }
        }

        private void InitTapGestures()
        {
            imgUnselected.IsEnabled = !_isReadOnly;
            imgSelected.IsEnabled = !_isReadOnly;
            // Clearing first keeps repeated calls from stacking recognizers and firing the handler
            // more than once per tap.
            gridOption.GestureRecognizers.Clear();

            if (_isReadOnly)
                return;

            #region Action: Select

            var selectTap = new TapGestureRecognizer();
            selectTap.NumberOfTapsRequired = 1;
            selectTap.Tapped += (s, e) =>
            {
                var selectable = BindingContext as ISelectable;

                // Checked at tap time because BindingContext may be unset or may not implement
                // ISelectable.
                if (selectable == null || _isReadOnly)
                    return;

                var isSelectableSelected = selectable.IsSelected;
                selectable.IsSelected = true;

                // Tapping an already selected option sets it true again but neither animates nor
                // raises the event, so listeners see only real changes.
                if (!isSelectableSelected)
                {
                    // Scales the selected image up over 250 ms with a bouncing ease.
                    imgSelected.Animate("appear", animValue =>
                    {
                        imgSelected.Scale = animValue;
                    }, 1, 250, Easing.BounceOut);

                    SelectionChanged?.Invoke(selectable);
                }
            };

            gridOption.GestureRecognizers.Add(selectTap);

            #endregion
        }
    }
}
