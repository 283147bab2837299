/*
 * An inventory rule that records a UrlLocation pointer. It is built from a node's name and source
 * attributes plus the shared details, and written back as a method element with name, signature,
 * source and actionId.
 */
using System.Xml;
using System.Xml.Linq;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Tech
{
    public class ComponentWsRule : Rule
    {
        public DataPointer UrlLocation { get; set; }

        public override string ActionCategory => "ComponentWsRule";

        public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            this.UrlLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", this.Name),
                new XAttribute("signature", this.MethodSignature),
                this.UrlLocation.ToXAttribute(),
                new XAttribute("actionId", this.ActionId)
            );
        }

        /// <summary>
        /// Like ComponentLdapRule.CreateFromXml, this returns the base Rule type, so reaching
        /// UrlLocation needs a cast.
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
