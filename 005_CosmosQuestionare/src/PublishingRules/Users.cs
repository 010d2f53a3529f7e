/*
 * Publishing rule listing user ids as one comma-separated UserIds attribute on the current
 * element; its reading and writing skip the base class entirely. The comparer treats rules with
 * the same distinct ids, in any order, as equal, and it hashes the sorted distinct ids so that
 * equal rules hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// 指定需要发布的User
    /// </summary>
    public class Users : PublishingRuleBase
    {
        #region Field

        /// <summary>
        /// 参与发表的Users
        /// </summary>
        private List<int> _userIds;
        #endregion

        #region Constructors

        /// <summary>
        /// 需要指定User
        /// </summary>
        public Users()
        {
            _userIds = new List<int>();
        }
        #endregion

        #region Public Property

        /// <summary>
        /// 需要发布的UserIds
        /// </summary>
        public List<int> UserIds
        {
            get
            {
                return _userIds;
            }
        }
        #endregion

        #region Function members

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            // A missing or empty attribute keeps the current list; "2,5" replaces it with a new
            // list [2, 5], so references taken earlier from UserIds keep the old list.
            if (reader.GetAttribute("UserIds") != null && !string.IsNullOrEmpty(reader.GetAttribute("UserIds").ToString()))
            {
                this._userIds = reader.GetAttribute("UserIds").ToString().Split(',').Select(s => int.Parse(s)).ToList<int>();
            }
        }
        #endregion

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            // Nothing is written for an empty list, which reads back as an unchanged list.
            if (_userIds != null && _userIds.Count > 0)
            {
                writer.WriteAttributeString("UserIds", string.Join(",", _userIds).ToString());
            }
        }
        public override IEqualityComparer<IPublishingRule> Comparer { get => new TUserComparer(); set => throw new NotImplementedException(); }
    }


    public class TUserComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(Users) && y.GetType() == typeof(Users))
            {
                Users specificUsersX = (Users)x;
                Users specificUsersY = (Users)y;
                // Sorting and Distinct make order and repeats irrelevant, so [5, 2, 2] equals [2,
                // 5].
                return specificUsersX.UserIds.OrderBy(ob => ob).Distinct().SequenceEqual(specificUsersY.UserIds.OrderBy(ob => ob).Distinct());
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(Users))
            {
                int hash = 17;
                // Sorting before the order-sensitive 31-multiplier fold makes the hash
                // order-independent: [5, 2, 2] and [2, 5] both give (17 * 31 + 2) * 31 + 5 =
                // 16404.
                foreach (int id in ((Users)h).UserIds.OrderBy(ob => ob).Distinct())
                {
                    hash = unchecked(hash * 31 + id);
                }
                return hash;
            }
            return h.GetHashCode();
        }
    }
}
