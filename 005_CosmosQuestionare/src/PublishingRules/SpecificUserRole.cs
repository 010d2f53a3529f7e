/*
 * Publishing rule that names one user role. Only RoleName is persisted, as the Role attribute of a
 * UserRole child element written after the base rule's content. RoleId takes part in comparing and
 * hashing but is never written or read.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.Questionare.PublishingRules
{
    public class SpecificUserRole : PublishingRuleBase
    {
        public Guid RoleId { get; set; }
        public string RoleName { get; set; }

        public SpecificUserRole()
        {
        }

        protected override void DoReadXml(System.Xml.XmlReader reader)
        {
            base.DoReadXml(reader);
            // Moves onto the UserRole element, reads Role (null if absent), then moves past it;
            // RoleId is left as it was, Guid.Empty for a new instance.
            reader.Read();
            this.RoleName = reader.GetAttribute("Role");
            reader.Read();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("UserRole");
            writer.WriteAttributeString("Role", this.RoleName);
            writer.WriteEndElement();
        }

        public override IEqualityComparer<IPublishingRule> Comparer { get => new TSpecificUserRoleComparer(); set => throw new NotImplementedException(); }
    }

    public class TSpecificUserRoleComparer : IEqualityComparer<IPublishingRule>
    {
        public bool Equals(IPublishingRule x, IPublishingRule y)
        {
            if (x.GetType() == typeof(SpecificUserRole) && y.GetType() == typeof(SpecificUserRole))
            {
                SpecificUserRole specificUserRoleX = (SpecificUserRole)x;
                SpecificUserRole specificUserRoleY = (SpecificUserRole)y;
                // Both RoleId and RoleName must match, with names compared ordinally and two null
                // names counting as equal.
                return specificUserRoleX.RoleId == specificUserRoleY.RoleId && specificUserRoleX.RoleName == specificUserRoleY.RoleName;
            }
            return false;
        }

        public int GetHashCode(IPublishingRule h)
        {
            if (h.GetType() == typeof(SpecificUserRole))
            {
                SpecificUserRole specificUserRole = (SpecificUserRole)h;
                // A null RoleName contributes 0 to the hash, in line with Equals treating two null
                // names as equal.
                return specificUserRole.RoleId.GetHashCode() ^ (specificUserRole.RoleName?.GetHashCode() ?? 0);
            }
            return h.GetHashCode();
        }
    }

}
