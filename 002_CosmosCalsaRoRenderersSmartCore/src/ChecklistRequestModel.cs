/*
 * Builds a checklist request from the u, s and p query-string values of a URI, and wraps it in
 * ChecklistRequestEventArgs so event handlers can receive it.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using Newtonsoft.Json;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ChecklistRequestEventArgs : EventArgs
    {
        readonly ChecklistRequest _req;

        public ChecklistRequest GetRequest()
        {
            return _req;
        }

        public ChecklistRequestEventArgs(ChecklistRequest req)
        {
            _req = req;
        }
    }

    public class ChecklistRequest
    {
        public ChecklistRequest(int u, int s, Guid pub)
        {
            UserId = u;
            StoreId = s;
            PublishedHeaderId = pub;
        }

        /// <summary>
        /// Returns null when any of the three keys is missing, or when the user or store ends up as
        /// zero or the guid ends up empty. A value that fails to parse leaves those same defaults,
        /// so "?u=abc&amp;s=3&amp;p=..." also gives null.
        /// </summary>
        public static ChecklistRequest FromUri(Uri u)
        {
            NameValueCollection qsVals = HttpUtility.ParseQueryString(u.Query);
            if (qsVals["u"] == null || qsVals["s"] == null || qsVals["p"] == null)
            {
                return null;
            }

            int userId = 0, storeId = 0;
            Guid publishedHeaderId = Guid.Empty;

            Int32.TryParse(qsVals["u"], out userId);
            Int32.TryParse(qsVals["s"], out storeId);
            Guid.TryParse(qsVals["p"], out publishedHeaderId);
            if (userId == 0 || storeId == 0 || publishedHeaderId == Guid.Empty)
            {
                return null;
            }

            return new ChecklistRequest(userId, storeId, publishedHeaderId);
        }

        public int UserId
        {
            get; set;
        }

        public int StoreId
        {
            get; set;
        }

        public Guid PublishedHeaderId
        {
            get; set;
        }
    }
}
