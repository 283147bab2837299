/*
 * Describes an inventory rule that has only a name and common details, and maps it to and from a
 * method XML element.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy.Tech
{
    public class TechnologyRule : Rule
    {
        public TechnologyRule(string name, CommonRuleDetails ruleDetails) : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        public XElement ToXElement()
        {
            var method = new XElement("method", new XAttribute("name", Name));

            // Attributes go on first, then child elements, both added by RuleDetails.
            RuleDetails.AddXAttributes(method);
            RuleDetails.AddXElements(method);

            return method;
        }


        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            var name = node.Attributes["name"].Value;

            var details = CommonRuleDetails.CreateFromXml(node);

            return new TechnologyRule(name, details);
        }
    }
}
