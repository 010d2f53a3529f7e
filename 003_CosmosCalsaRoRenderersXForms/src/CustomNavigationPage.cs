/*
 * A navigation page that keeps its own stack of pages in step with the base navigation stack, so
 * it can tell whether a page is already open. Each push and pop updates that stack first, then
 * calls the base method. PopToPageAsync builds on these to unwind back to a given page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class CustomNavigationPage : NavigationPage
    {
        /// <summary>
        /// Mirror of the navigation stack; the root stays at the bottom and is never removed.
        /// </summary>
        private Stack<Page> pageStack;

        /// <summary>
        /// Last requested animation flag, stored only; the base calls use their defaults.
        /// </summary>
        public bool Animated { get; private set; }

        private void Push(Page page)
        {
            pageStack.Push(page);
        }

        private Page Pop()
        {
            if (pageStack.Count > 1)
            {
                return pageStack.Pop();
            }

            // At the root nothing is removed and null is returned.
            return null;
        }

        private void PopAll()
        {
            while (pageStack.Count > 1)
            {
                pageStack.Pop();
            }
        }

        private Page Current()
        {
            return pageStack.Peek();
        }

        private bool IsInStack(Page page)
        {
            return pageStack.Contains(page);
        }

        public CustomNavigationPage(Page page) : base(page)
        {
            pageStack = new Stack<Page>();

            Push(page);
        }

        /// <summary>
        /// Example: stack A,B,C,D with target B pops D animated, then C unanimated, returning
        /// [D,C]. A page not in the stack is pushed instead.
        /// </summary>
        public async Task<List<Page>> PopToPageAsync(Page page, bool animated = true)
        {
            Animated = animated;

            List<Page> popped = new List<Page>();
            Page current = null;

            if (IsInStack(page))
            {
                if (page == Current())
                {
                    return popped;
                }

                current = await PopAsync(true);
                popped.Add(current);

                // Also stops if a pop returns null.
                while (page != Current() && current != null)
                {
                    current = await PopAsync(false);
                    popped.Add(current);
                }
            }
            else
            {
                await PushAsync(page, true);
            }

            return popped;
        }

        public async Task<Page> PopAsync(bool animated = true)
        {
            Animated = animated;

            Pop();
            return await base.PopAsync();
        }

        public async Task PushAsync(Page page, bool animated = true)
        {
            Animated = animated;

            Push(page);
            await base.PushAsync(page);
        }

        public async Task PopToRootAsync(bool animated = true)
        {
            Animated = animated;

            PopAll();
            await base.PopToRootAsync();
        }
    }
}
