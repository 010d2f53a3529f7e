/*
 * Defines a publishing rule that holds a list of integer concept ids and a comparer that treats
 * two such rules as equal when their distinct ids match in any order. WriteXml emits the base
 * rule's content and then a Concepts child element carrying the ids as one comma-separated
 * attribute. DoReadXml lets the base read first, then steps onto that child, reads the attribute
 * through ConceptIdsAsString, and steps past it, so reading and writing must keep the same element
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cosmos.Questionare.PublishingRules
{
    /// <summary>
    /// 指定Concepts
    /// </summary>
    public class SpecificConcepts : PublishingRuleBase
    {
        /// <summary>
        /// Created once in the constructor and never replaced; ConceptIds hands out this same list,
        /// so callers edit the rule's ids in place.
        /// </summary>
        private List<int> _conceptIds;

        /// <summary>
        /// Constructor
        /// </summary>
        public SpecificConcepts()
        {
            _conceptIds = new List<int>();
        }

        /// <summary>
        /// 需要出现的Concepts
        /// </summary>
        public List<int> ConceptIds
        {
            get
            {
                return _conceptIds;
            }
        }

        /// <summary>
        /// 将旗下的ConceptId拼成一个字符串
        /// </summary>
        protected string ConceptIdsAsString
        {
            get
            {
                // An empty list yields an empty string, which the setter turns back into an empty
                // list.
                if (_conceptIds.Count == 0)
                {
                    return string.Empty;
                }
                // Builds e.g. [3, 7] into "3,7," and then trims the trailing comma to "3,7".
                string strIdLst = string.Empty;
                foreach (int id in _conceptIds)
                {
                    strIdLst += (id.ToString() + ",");
                }
                strIdLst = strIdLst.TrimEnd(new char[] { ',' });
                return strIdLst;
            }
            set
            {
                // Clears first, so null or empty leaves no ids; "3,7" becomes [3, 7]. int.Parse
                // throws on any non-numeric piece, including one left empty by a doubled comma,
                // and ids added before it stay in the list.
                _conceptIds.Clear();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id in ids)
                {
                    _conceptIds.Add(int.Parse(id));
                }
            }
        }

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);

            // Advances onto the Concepts element written by WriteXml; a missing ConceptIds
            // attribute gives null and so no ids. The second Read moves past the element.
            reader.Read();
            this.ConceptIdsAsString = reader.GetAttribute("ConceptIds");
            reader.Read();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("Concepts");
            writer.WriteAttributeString("ConceptIds", this.ConceptIdsAsString);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Each get returns a new comparer; setting it throws.
        /// </summary>
        public override IEqualityComparer<IPublishingRule> Comparer { get => new TSpecificConceptsComparer(); set => throw new NotImplementedException(); }
    }

    public class TSpecificConceptsComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(SpecificConcepts) && y.GetType() == typeof(SpecificConcepts))
            {
                SpecificConcepts specificConceptsX = (SpecificConcepts)x;
                SpecificConcepts specificConceptsY = (SpecificConcepts)y;
                // Sorting and Distinct make order and repeats irrelevant, so [7, 3, 3] equals [3,
                // 7].
                return specificConceptsX.ConceptIds.OrderBy(ob => ob).Distinct().SequenceEqual(specificConceptsY.ConceptIds.OrderBy(ob => ob).Distinct());
            }
            // Returns false whenever either rule is not exactly SpecificConcepts; a derived type
            // does not match.
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            // Hash codes come from the distinct ids compared in Equals, ignoring their order.
            if (h.GetType() == typeof(SpecificConcepts))
            {
                // XOR over the distinct ids is order-independent, so [7, 3, 3] and [3, 7] both
                // hash to 3 ^ 7 = 4; other rule types fall back to their own GetHashCode.
                return ((SpecificConcepts)h).ConceptIds.Distinct().Aggregate(0, (acc, id) => acc ^ id.GetHashCode());
            }
            return h.GetHashCode();
        }
    }
}
