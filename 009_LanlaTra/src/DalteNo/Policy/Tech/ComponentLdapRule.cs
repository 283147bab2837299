/*
 * Describes an inventory rule for an LDAP call with a DataPointer to its connection string, and
 * converts it to and from a method XML element.
 */
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Tech
{
    public class ComponentLdapRule : Rule
    {
        private DataPointer source;

        public DataPointer ConnectionStringLocation
        {
            get { return source; }
            set { source = value; }
        }

        public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            ConnectionStringLocation = source;
        }


        public XElement ToXElement()
        {
            // Same attribute set as the database rule minus dbType; ConnectionStringLocation must
            // be non-null, since ToXAttribute is called on it directly.
            var xml = new XElement("method",
                                   new XAttribute("name", Name),
                                   new XAttribute("signature", MethodSignature),
                                   ConnectionStringLocation.ToXAttribute(),
                                   new XAttribute("actionId", ActionId));
            return xml;
        }

        public static Rule CreateFromXml(XmlNode ldapNode)
        {
            var details = CommonRuleDetails.CreateFromXml(ldapNode);
            // Both the name and source attributes are required; the source text becomes a pointer
            // named "source" through DataPointer.Create.
            var name = ldapNode.Attributes["name"].Value;
            var location = DataPointer.Create("source", ldapNode.Attributes["source"].Value);
            return new ComponentLdapRule(name, details, location);
        }
    }
}
