// Stand-in for MvvmCross (library not served here): what the navigation service hands to the
// presenter, bundles of presentation values, and presentation hints.
using System;
using System.Collections.Generic;

namespace MvvmCross.ViewModels
{
    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxBundle : IMvxBundle
    {
        public MvxBundle(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }
    }

    public class MvxViewModelRequest
    {
        public MvxViewModelRequest(Type viewModelType, IDictionary<string, string> presentationValues)
        {
            ViewModelType = viewModelType;
            PresentationValues = presentationValues;
        }

        public Type ViewModelType { get; }

        /// <summary>The presentation bundle's values, null when the navigation passed none.</summary>
        public IDictionary<string, string> PresentationValues { get; }

        /// <summary>The view model the navigation service built and prepared for the view.</summary>
        internal IMvxViewModel ViewModelInstance { get; set; }
    }

    public class MvxPresentationHint
    {
        public MvxPresentationHint(MvxBundle body)
        {
        }
    }
}

namespace MvvmCross.Presenters.Hints
{
    using MvvmCross.ViewModels;

    public class MvxPopToRootPresentationHint : MvxPresentationHint
    {
        public MvxPopToRootPresentationHint(bool animated = true) : base((MvxBundle)null)
        {
            Animated = animated;
        }

        public bool Animated { get; }
    }

    public class MvxPopPresentationHint : MvxPresentationHint
    {
        public MvxPopPresentationHint(Type viewModelToPopTo, bool animated = true) : base((MvxBundle)null)
        {
            ViewModelToPopTo = viewModelToPopTo;
            Animated = animated;
        }

        public Type ViewModelToPopTo { get; }

        public bool Animated { get; }
    }
}
