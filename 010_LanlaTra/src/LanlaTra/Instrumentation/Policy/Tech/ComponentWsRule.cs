/*
 * Inventory rule that records where a web-service URL is found. It is read from a policy XML node
 * and written back as a method element that carries the same source pointer.
 */
using System.Xml;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy.Tech
{
    public class ComponentWsRule : Rule
    {
        public DataPointer UrlLocation { get; set; }

        public override string ActionCategory
        {
            get
            {
                return "ComponentWsRule";
            }
        }

        public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            UrlLocation = source;
        }

        /// <summary>
        /// The element is laid out the same way as in the LDAP rule, with UrlLocation supplying the
        /// source attribute.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", Name),
                new XAttribute("signature", MethodSignature),
                UrlLocation.ToXAttribute(),
                new XAttribute("actionId", ActionId));
        }

        /// <summary>
        /// Requires the name and source attributes, and a missing one throws
        /// NullReferenceException. The other details are parsed by CommonRuleDetails before the
        /// name is read.
        /// </summary>
        public static Rule CreateFromXml(XmlNode wsNode)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(wsNode);
            var name = wsNode.Attributes["name"].Value;
            var source = DataPointer.Create("source", wsNode.Attributes["source"].Value);

            return new ComponentWsRule(name, ruleDetails, source);
        }
    }
}
