/*
 * A plain inventory rule with no pointer of its own. Its XML form is a method element with a name
 * attribute, followed by whatever attributes and child elements the shared rule details add.
 */
using System.Xml;
using System.Xml.Linq;

namespace LanlaTra.Policy.Tech
{
    public class TechnologyRule : Rule
    {
        public override string ActionCategory => "TechnologyRule";

        public TechnologyRule(string name, CommonRuleDetails ruleDetails)
            : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        public XElement ToXElement()
        {
            // Unlike the component rules, this method does not write signature and actionId
            // itself.
            var retVal = new XElement("method", new XAttribute("name", this.Name));

            this.RuleDetails.AddXAttributes(retVal);
            this.RuleDetails.AddXElements(retVal);

            return retVal;
        }

        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            var name = node.Attributes["name"].Value;

            var ruleDetails = CommonRuleDetails.CreateFromXml(node);

            return new TechnologyRule(name, ruleDetails);
        }
    }
}
