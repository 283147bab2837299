using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Tech;
using DalteNo.Utilities;

namespace DalteNo.Policy.Tech
{
    /// <summary>
    /// This rule is for the Technology Inventory feature.
    /// </summary>
    public class TechnologyRule : Rule
    {
        /// <summary>
        /// Constructor for creating a technology rule.
        /// </summary>
        /// <param name="name">name of the method</param>
        /// <param name="ruleDetails">common properties</param>
        public TechnologyRule(string name, CommonRuleDetails ruleDetails)
            : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        /// <summary>
        /// Unlike the component rules, the rest of the attributes and children come from the shared
        /// rule details.
        /// </summary>
        public XElement ToXElement()
        {
            XElement element = new XElement("method",
                new XAttribute("name", Name));

            RuleDetails.AddXAttributes(element);
            RuleDetails.AddXElements(element);
            return element;
        }
        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            // The name attribute is required; a missing one throws NullReferenceException.
            string name = node.Attributes["name"].Value;
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(node);
            return new TechnologyRule(name, ruleDetails);
        }
    }
}
