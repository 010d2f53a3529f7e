/*
 * A modal attribute with a flag that enables the nested-modal push path.
 */
using MvvmCross.Forms.Presenters.Attributes;

namespace Cosmos.CalsaRo.Renderers.XForms {
    public class MyModalPresentationAttribute: MvxModalPresentationAttribute {
        public bool AllowNestedModals { get; set; }
    }
}
