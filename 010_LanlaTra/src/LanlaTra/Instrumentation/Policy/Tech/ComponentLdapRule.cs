/*
 * Inventory rule that records where an LDAP connection string is found. It is read from a policy
 * XML node and written back as a method element that carries the same source pointer.
 */
using System.Xml;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy.Tech
{
    public class ComponentLdapRule : Rule
    {
        public DataPointer ConnectionStringLocation { get; set; }

        public override string ActionCategory
        {
            get
            {
                return "ComponentLdapRule";
            }
        }

        public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            ConnectionStringLocation = source;
        }

        /// <summary>
        /// Unlike the database rule, this element has no dbType attribute. The signature and
        /// actionId come from the base Rule.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", Name),
                new XAttribute("signature", MethodSignature),
                ConnectionStringLocation.ToXAttribute(),
                new XAttribute("actionId", ActionId));
        }

        /// <summary>
        /// Returns the base Rule type. It requires the name and source attributes, and a missing
        /// one throws NullReferenceException when Value is read.
        /// </summary>
        public static Rule CreateFromXml(XmlNode ldapNode)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(ldapNode);
            var name = ldapNode.Attributes["name"].Value;
            var source = DataPointer.Create("source", ldapNode.Attributes["source"].Value);

            return new ComponentLdapRule(name, ruleDetails, source);
        }
    }
}
