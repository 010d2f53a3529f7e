/*
 * Publishing rule holding a list of user-group Guids plus a ShareCandidates flag, written as Ids
 * and ShareCandidates attributes on a UserGroups child element after the base rule's content.
 * DoReadXml reads them back in the same order, stepping onto the child element and then past it.
 * The matching comparer treats two rules as equal when their distinct ids agree in any order and
 * the flags match, and it hashes the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// 指定UserGroups
    /// </summary>
    public class SpecificUserGroups : PublishingRuleBase
    {
        /// <summary>
        /// Allocated once; Ids exposes this list itself, so edits go straight into the rule.
        /// </summary>
        private List<Guid> _ids;

        public SpecificUserGroups()
        {
            _ids = new List<Guid>();
        }

        public bool ShareCandidates { get; set; }
        public List<Guid> Ids
        {
            get
            {
                return _ids;
            }
        }
        /// <summary>
        /// Joins the Guids with commas in their default string form and trims the trailing comma.
        /// The setter clears the list, leaves it empty for null or empty input, and parses each
        /// piece with Guid.Parse, which throws on a malformed piece.
        /// </summary>
        protected string IdsAsString
        {
            get
            {
                if (_ids.Count == 0)
                {
                    return string.Empty;
                }
                string strIdLst = string.Empty;
                foreach (Guid id in _ids)
                {
                    strIdLst += (id.ToString() + ",");
                }
                strIdLst = strIdLst.TrimEnd(new char[] { ',' });
                return strIdLst;
            }
            set
            {
                _ids.Clear();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id in ids)
                {
                    _ids.Add(Guid.Parse(id));
                }
            }
        }
        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);
            // Steps onto the UserGroups element. ShareCandidates is read only when present, so an
            // element without it keeps the current value, which is false for a new rule.
            reader.Read();
            this.IdsAsString = reader.GetAttribute("Ids");
            if (reader.GetAttribute("ShareCandidates") != null)
            {
                this.ShareCandidates = bool.Parse(reader.GetAttribute("ShareCandidates"));
            }

            // Moves past the UserGroups element.
            reader.Read();
        }
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("UserGroups");
            writer.WriteAttributeString("Ids", this.IdsAsString);
            // bool.ToString writes "True" or "False", which bool.Parse in DoReadXml accepts.
            writer.WriteAttributeString("ShareCandidates", this.ShareCandidates.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// A fresh comparer on every get; the setter throws.
        /// </summary>
        public override IEqualityComparer<IPublishingRule> Comparer { get => new TSpecificUserGroupsComparer(); set => throw new NotImplementedException(); }
    }


    public class TSpecificUserGroupsComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(SpecificUserGroups) && y.GetType() == typeof(SpecificUserGroups))
            {
                SpecificUserGroups specificUserGroupsX = (SpecificUserGroups)x;
                SpecificUserGroups specificUserGroupsY = (SpecificUserGroups)y;
                // Sorted, de-duplicated sequences make list order and repeated ids irrelevant.
                bool isEqualId = specificUserGroupsX.Ids.OrderBy(ob => ob).Distinct().SequenceEqual(specificUserGroupsY.Ids.OrderBy(ob => ob).Distinct());
                bool isEqualShareCandidates = specificUserGroupsX.ShareCandidates == specificUserGroupsY.ShareCandidates;
                return isEqualId && isEqualShareCandidates;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            // Rules that compare equal get the same hash code, built from the distinct group ids
            // and ShareCandidates.
            if (h.GetType() == typeof(SpecificUserGroups))
            {
                SpecificUserGroups specificUserGroups = (SpecificUserGroups)h;
                // Seeding with the flag as 0 or 1 and then XOR-ing each distinct id's hash means
                // list order and duplicates never change the result.
                int hash = specificUserGroups.ShareCandidates ? 1 : 0;
                foreach (Guid id in specificUserGroups.Ids.Distinct())
                {
                    hash ^= id.GetHashCode();
                }
                return hash;
            }
            return h.GetHashCode();
        }
    }
}
