using System;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Renderers.XForms.Commands.Helpers;

namespace Cosmos.CalsaRo.Renderers.XForms.Commands
{
    public static class TaskUtilities
    {
        /// <summary>
        /// Runs the task without the caller awaiting it; a fault goes to the handler when there is
        /// one and is otherwise dropped.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }
    }
}
