/*
 * Publishing rule listing store ids, kept as one comma-separated StoreIds attribute on the current
 * element rather than on a child element. Neither DoReadXml nor WriteXml calls the base class, so
 * only this attribute is read or written. The comparer matches rules whose distinct ids agree in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// 指定需要发布的Store
    /// </summary>
    public class Stores : PublishingRuleBase
    {
        #region Field

        /// <summary>
        /// 参与发表的Stores
        /// </summary>
        private List<int> _storeIds;
        #endregion

        #region Constructors

        /// <summary>
        /// 需要指定Store
        /// </summary>
        public Stores()
        {
            _storeIds = new List<int>();
        }
        #endregion

        #region Public Property

        /// <summary>
        /// 需要发布的StoreIds
        /// </summary>
        public List<int> StoreIds
        {
            get
            {
                return _storeIds;
            }
        }
        #endregion

        #region Function members

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            // An absent or empty attribute leaves the current list in place. Otherwise "4,8"
            // replaces it with a new list [4, 8], so a list taken from StoreIds earlier keeps the
            // old values; a non-integer piece makes int.Parse throw.
            if (reader.GetAttribute("StoreIds") != null && !string.IsNullOrEmpty(reader.GetAttribute("StoreIds").ToString()))
            {
                this._storeIds = reader.GetAttribute("StoreIds").ToString().Split(',').Select(s => int.Parse(s)).ToList<int>();
            }
        }
        #endregion

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            // An empty list writes no attribute at all, and DoReadXml reads that back as an
            // unchanged, empty list.
            if (_storeIds != null && _storeIds.Count > 0)
            {
                writer.WriteAttributeString("StoreIds", string.Join(",", _storeIds).ToString());
            }
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TStoresComparer(); set => throw new NotImplementedException(); }
    }


    public class TStoresComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(Stores) && y.GetType() == typeof(Stores))
            {
                Stores storesX = (Stores)x;
                Stores storesY = (Stores)y;
                // Sorted, de-duplicated comparison, so [8, 4, 4] equals [4, 8].
                return storesX.StoreIds.OrderBy(ob => ob).Distinct().SequenceEqual(storesY.StoreIds.OrderBy(ob => ob).Distinct());
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(Stores))
            {
                // XOR over distinct ids gives equal rules equal hashes: [4, 8] gives 4 ^ 8 = 12.
                return ((Stores)h).StoreIds.Distinct().Aggregate(0, (acc, id) => acc ^ id.GetHashCode());
            }
            return h.GetHashCode();
        }
    }
}
