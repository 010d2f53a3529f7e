using System;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.XForms.Commands
{
    public static class TaskUtilities
    {
        /// <summary>
        /// Runs the task without the caller awaiting it; a fault is dropped.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception)
            {
            }
        }
    }
}
