/*
 * Subclasses ListView without adding behaviour, keeping both the default and the caching-strategy
 * constructors.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class ListViewEx : ListView
    {
        public ListViewEx() : base() { }

        public ListViewEx(ListViewCachingStrategy listViewCachingStrategy) : base(listViewCachingStrategy)
        {
        }
    }
}
