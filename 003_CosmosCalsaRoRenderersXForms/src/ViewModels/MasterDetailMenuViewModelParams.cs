/*
 * Plain parameter holder that pairs a user with that user's list of stores; it holds no logic.
 */
using System.Collections.Generic;
using Cosmos.CalsaRo.Api.Models;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class MasterDetailMenuViewModelParams
    {
        public User User { get; set; }
        public IList<Store> Userstores { get; set; }
    }
}
