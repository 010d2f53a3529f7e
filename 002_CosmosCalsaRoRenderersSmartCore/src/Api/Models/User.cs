using System;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// A signed-in user; GroupCode is set by the app.
    /// </summary>
    public class User : ReportUser
    {
        public Guid UserGuid { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
        public int DefaultStoreId { get; set; }
        public string GroupCode { get; set; }
        public string Href { get; set; }
        public List<int> StoreIds { get; set; }
    }
}
