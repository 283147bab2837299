/*
 * Describes an inventory rule for a web-service call, keeping a DataPointer to where its URL is
 * found, and converts it to and from a method XML element.
 */
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Tech
{
    public class ComponentWsRule : Rule
    {
        private DataPointer source;


        public DataPointer UrlLocation
        {
            get { return source; }
            set { source = value; }
        }


        public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            UrlLocation = source;
        }

        public XElement ToXElement()
        {
            // The URL pointer is written through its own ToXAttribute, so a null UrlLocation
            // throws here.
            var xml = new XElement("method",
                                   new XAttribute("name", Name),
                                   new XAttribute("signature", MethodSignature),
                                   UrlLocation.ToXAttribute(),
                                   new XAttribute("actionId", ActionId));
            return xml;
        }

        public static Rule CreateFromXml(XmlNode wsNode)
        {
            // Reads the same name and source attributes as the LDAP rule; the returned value is
            // typed as Rule, not ComponentWsRule.
            var details = CommonRuleDetails.CreateFromXml(wsNode);
            var name = wsNode.Attributes["name"].Value;
            var location = DataPointer.Create("source", wsNode.Attributes["source"].Value);
            return new ComponentWsRule(name, details, location);
        }
    }
}
