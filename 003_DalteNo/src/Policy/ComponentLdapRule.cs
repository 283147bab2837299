/*
 * Defines an inventory rule for an LDAP component method that keeps only a pointer to where its
 * connection string comes from. CreateFromXml builds it from a policy method node, and ToXElement
 * writes name, signature, source and actionId back out.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class ComponentLdapRule : Rule
    {
        public DataPointer ConnectionStringLocation { get; set; }

        public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            ConnectionStringLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("method",
                   new XAttribute("name", Name),
                   new XAttribute("signature", MethodSignature),
                   ConnectionStringLocation.ToXAttribute(),
                   new XAttribute("actionId", ActionId)
               );
        }

        /// <summary>
        /// The name and source attributes are required, and a missing one throws. The return type
        /// is the base Rule.
        /// </summary>
        public static Rule CreateFromXml(XmlNode ldapNode)
        {
            // Common details are parsed before the name, so an error inside them is raised before
            // a missing name attribute would be noticed.
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(ldapNode);

            string name = ldapNode.Attributes["name"].Value;

            DataPointer source = DataPointer.Create("source", ldapNode.Attributes["source"].Value);

            return new ComponentLdapRule(name, ruleDetails, source);
        }
    }
}
