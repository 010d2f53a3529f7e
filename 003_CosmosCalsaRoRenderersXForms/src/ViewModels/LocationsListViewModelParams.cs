/*
 * Carries the user and their store list into LocationsListViewModel; the values are set once in
 * the constructor and cannot be changed afterwards, because both setters are private.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.Questionare.Interfaces;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using Cosmos.CalsaRo.Renderers.XForms.Messaging;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class LocationsListViewModelParams
    {
        public LocationsListViewModelParams(User user, IList<Store> stores)
        {
            User = user;
            Stores = stores;
        }

        public User User { get; private set; }
        public IList<Store> Stores { get; private set; }
    }
}
