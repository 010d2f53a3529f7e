// Stand-in for MvvmCross.Forms (library not served here): the attributes a page carries to say
// how the presenter shows it.
using System;
using MvvmCross.Presenters.Attributes;

namespace MvvmCross.Forms.Presenters.Attributes
{
    public enum MasterDetailPosition
    {
        Root,
        Master,
        Detail
    }

    [AttributeUsage(AttributeTargets.Class)]
    public abstract class MvxPagePresentationAttribute : Attribute, IMvxPresentationAttribute
    {
        public bool WrapInNavigationPage { get; set; }

        /// <summary>Replaces what is showing instead of going on top of it.</summary>
        public bool NoHistory { get; set; }

        public bool Animated { get; set; } = true;
    }

    /// <summary>A page shown in the application's main page (or pushed onto its navigation).</summary>
    public class MvxContentPagePresentationAttribute : MvxPagePresentationAttribute
    {
    }

    public class MvxModalPresentationAttribute : MvxPagePresentationAttribute
    {
    }

    public class MvxMasterDetailPagePresentationAttribute : MvxPagePresentationAttribute
    {
        public MvxMasterDetailPagePresentationAttribute(MasterDetailPosition position = MasterDetailPosition.Detail)
        {
            Position = position;
        }

        public MasterDetailPosition Position { get; set; }

        public string Title { get; set; }

        public string Icon { get; set; }
    }
}
