using System;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A store asset (a fridge, a freezer) with its latest properties.
    /// </summary>
    public class Asset
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public AssetType AssetType { get; set; }
        public List<AssetProperty> Properties { get; set; }
    }
}
