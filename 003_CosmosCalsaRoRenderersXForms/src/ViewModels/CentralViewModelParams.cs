/*
 * Carries a User and a list of Store objects as one parameter object, with no logic of its own.
 */
using Cosmos.CalsaRo.Api.Models;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class CentralViewModelParams
    {
        public User User { get; set; }

        public System.Collections.Generic.IList<Store> Userstores { get; set; }
    }
}
