/*
 * Publishing rule holding two independent integer lists, user Ids and StoreIds. Each list is
 * stored as a comma-separated attribute on a Users child element written after the base rule's
 * content. The string properties convert between list and attribute form, and DoReadXml steps onto
 * the child element, reads both attributes and steps past it. The comparer matches rules whose
 * distinct ids and distinct store ids each agree in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// 指定Users
    /// </summary>
    public class SpecificUsers : PublishingRuleBase
    {
        /// <summary>
        /// Both lists are created once in the constructor and handed out directly by Ids and
        /// StoreIds, so callers mutate them in place.
        /// </summary>
        private List<int> _ids;
        private List<int> _storeIds;

        public SpecificUsers()
        {
            _ids = new List<int>();
            _storeIds = new List<int>();
        }

        public List<int> Ids
        {
            get
            {
                return _ids;
            }
        }
        public List<int> StoreIds
        {
            get
            {
                return _storeIds;
            }
        }
        protected string IdsAsString
        {
            get
            {
                // An empty list gives an empty string, which the setter maps back to an empty
                // list; [5, 9] becomes "5,9" once the trailing comma is trimmed.
                if (_ids.Count == 0)
                {
                    return string.Empty;
                }
                string strIdLst = string.Empty;
                foreach (int id in _ids)
                {
                    strIdLst += (id.ToString() + ",");
                }
                strIdLst = strIdLst.TrimEnd(new char[] { ',' });
                return strIdLst;
            }
            set
            {
                // Clears before parsing, so null or empty leaves the list empty; a non-integer
                // piece makes int.Parse throw after earlier pieces were already added.
                _ids.Clear();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id in ids)
                {
                    _ids.Add(int.Parse(id));
                }
            }
        }
        /// <summary>
        /// Same list-to-string conversion as IdsAsString, applied to the store list.
        /// </summary>
        protected string StoreIdsAsString
        {
            get
            {
                if (_storeIds.Count == 0)
                {
                    return string.Empty;
                }
                string strIdLst = string.Empty;
                foreach (int id in _storeIds)
                {
                    strIdLst += (id.ToString() + ",");
                }
                strIdLst = strIdLst.TrimEnd(new char[] { ',' });
                return strIdLst;
            }
            set
            {
                _storeIds.Clear();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id in ids)
                {
                    _storeIds.Add(int.Parse(id));
                }
            }
        }

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);

            // Steps onto the Users element; each attribute is read on its own, and a missing one
            // yields null and so an empty list.
            reader.Read();
            this.IdsAsString = reader.GetAttribute("Ids");
            this.StoreIdsAsString = reader.GetAttribute("StoreIds");
            reader.Read();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("Users");
            writer.WriteAttributeString("Ids", this.IdsAsString);
            writer.WriteAttributeString("StoreIds", this.StoreIdsAsString);
            writer.WriteEndElement();
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TSpecificUsersComparer(); set => throw new NotImplementedException(); }
    }

    public class TSpecificUsersComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(SpecificUsers) && y.GetType() == typeof(SpecificUsers))
            {
                SpecificUsers specificUsersX = (SpecificUsers)x;
                SpecificUsers specificUsersY = (SpecificUsers)y;
                // Each list is compared sorted and de-duplicated, so [2, 2, 1] matches [1, 2];
                // both lists must match for the rules to be equal.
                bool isEqualIds = specificUsersX.Ids.OrderBy(ob => ob).Distinct().SequenceEqual(specificUsersY.Ids.OrderBy(ob => ob).Distinct());
                bool isEqualStoreIds = specificUsersX.StoreIds.OrderBy(ob => ob).Distinct().SequenceEqual(specificUsersY.StoreIds.OrderBy(ob => ob).Distinct());
                return isEqualIds && isEqualStoreIds;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(SpecificUsers))
            {
                SpecificUsers specificUsers = (SpecificUsers)h;
                // XOR over distinct values ignores order and duplicates: Ids [1, 2, 2] gives 1 ^ 2
                // = 3.
                int idsHash = specificUsers.Ids.Distinct().Aggregate(0, (acc, id) => acc ^ id.GetHashCode());
                int storeIdsHash = specificUsers.StoreIds.Distinct().Aggregate(0, (acc, id) => acc ^ id.GetHashCode());
                // Multiplying by 31 keeps the two lists apart in the hash: Ids [1] with StoreIds
                // [] gives 31, while Ids [] with StoreIds [1] gives 1.
                return unchecked(idsHash * 31 + storeIdsHash);
            }
            return h.GetHashCode();
        }
    }
}
