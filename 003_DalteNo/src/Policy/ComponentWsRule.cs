/*
 * Defines an inventory rule for a web-service component method, whose source attribute says where
 * the service URL is found. CreateFromXml reads the name, common details and source, and
 * ToXElement writes them back with the action id.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class ComponentWsRule : Rule
    {
        public DataPointer UrlLocation { get; set; }

        public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            UrlLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("method",
                    new XAttribute("name", Name),
                    new XAttribute("signature", MethodSignature),
                    UrlLocation.ToXAttribute(),
                    new XAttribute("actionId", ActionId)
                );
        }

        /// <summary>
        /// Returns the base Rule type, and a missing name or source attribute throws.
        /// </summary>
        public static Rule CreateFromXml(XmlNode wsNode)
        {
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(wsNode);

            string name = wsNode.Attributes["name"].Value;

            DataPointer source = DataPointer.Create("source", wsNode.Attributes["source"].Value);

            return new ComponentWsRule(name, ruleDetails, source);
        }
    }
}
