/*
 * A checkbox view where a single tap on the option grid flips IsSelected on the bound ISelectable
 * item, bounces the selected image when it turns on, then raises StateChanged with that item. The
 * read-only flag decides whether the tap handler is installed, and InitTapGestures rebuilds it
 * whenever the flag changes.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.XForms.Data;
using Cosmos.CalsaRo.Renderers.XForms.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckboxCtrl : ContentView
    {
        private bool _isReadOnly;
        
        public event SelectedItemHandler StateChanged;

        public CheckboxCtrl()
        {
            InitializeComponent();
            InitTapGestures();
        }

        /// <summary>
        /// InitializeComponent must run before InitTapGestures, which sets properties on the
        /// XAML-named elements.
        /// </summary>
        public CheckboxCtrl(bool readOnly)
        {
            InitializeComponent();
            _isReadOnly = readOnly;
            InitTapGestures();
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                InitTapGestures();
            }
        }

        private void InitTapGestures()
        {
            imgUnselected.IsEnabled = !_isReadOnly;
            imgSelected.IsEnabled = !_isReadOnly;
            // Clearing first keeps repeated calls from stacking recognizers, which would otherwise
            // flip the item more than once per tap.
            gridOption.GestureRecognizers.Clear();

            if (_isReadOnly) return;


            var tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };
            //tap options
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // handle the tap
                if (!(BindingContext is ISelectable itm) || _isReadOnly) return;
                
                if (itm.IsSelected)
                {
                    itm.IsSelected = false;
                }
                else
                {
                    itm.IsSelected = true;
                    imgSelected.Animate("appear", animValue => imgSelected.Scale = animValue, rate: 1, length: 250,
                        easing: Easing.BounceOut);
                }

                // Raised for both directions, but only when the binding context is an ISelectable
                // and the control is editable.
                StateChanged?.Invoke(itm);
            };

            gridOption.GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
