/*
 * Receives an exception to handle; the interface fixes no handling strategy.
 */
using System;
using MvvmCross.Commands;

namespace Cosmos.CalsaRo.Renderers.XForms.Commands.Helpers
{
    public interface IErrorHandler
    {
        void HandleError(Exception ex);
    }
}
