// Stand-in for MvvmCross (library not served here): the static entry point to the IoC container.
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        internal static readonly MvxIoCContainer Container = new MvxIoCContainer();

        public static IMvxIoCProvider IoCProvider => Container;
    }
}
