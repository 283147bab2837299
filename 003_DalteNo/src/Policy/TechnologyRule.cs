/*
 * An inventory rule that holds only a name and the common rule details. CreateFromXml requires the
 * name attribute, and ToXElement writes the name and then lets the details add their own
 * attributes and child elements.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class TechnologyRule : Rule
    {

        public TechnologyRule(string name, CommonRuleDetails ruleDetails) : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        public XElement ToXElement()
        {
            XElement methodNode = new XElement("method", new XAttribute("name", Name));
            _ruleDetails.AddXAttributes(methodNode);
            _ruleDetails.AddXElements(methodNode);
            return methodNode;
        }

        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            string name = node.Attributes["name"].Value;

            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(node);
            return new TechnologyRule(name, ruleDetails);
        }
    }
}
