/*
 * Inventory-type policy rule that identifies a technology by its name. It converts to and from an
 * XML "method" element, with the shared rule details supplying the rest of the attributes and
 * child elements in both directions.
 */
namespace LanlaTra.Instrumentation.Policy.Tech
{
    using System.Xml;
    using System.Xml.Linq;

    public class TechnologyRule : Rule
    {
        public override string ActionCategory => "TechnologyRule";

        public TechnologyRule(string name, CommonRuleDetails ruleDetails)
            : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        public XElement ToXElement()
        {
            var element = new XElement("method", new XAttribute("name", Name));
            RuleDetails.AddXAttributes(element);
            RuleDetails.AddXElements(element);
            return element;
        }

        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            // The node must carry a "name" attribute; without one the attribute lookup yields
            // nothing and reading Value fails.
            var name = node.Attributes["name"].Value;
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            return new TechnologyRule(name, ruleDetails);
        }
    }
}
