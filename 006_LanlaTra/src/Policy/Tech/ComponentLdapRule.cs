/*
 * An inventory rule that records a ConnectionStringLocation pointer. It is read from a node's name
 * and source attributes plus the shared rule details, and written back as a method element with
 * name, signature, source and actionId.
 */
using System.Xml;
using System.Xml.Linq;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Tech
{
    public class ComponentLdapRule : Rule
    {
        public DataPointer ConnectionStringLocation { get; set; }

        public override string ActionCategory => "ComponentLdapRule";

        public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            this.ConnectionStringLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", this.Name),
                new XAttribute("signature", this.MethodSignature),
                this.ConnectionStringLocation.ToXAttribute(),
                new XAttribute("actionId", this.ActionId));
        }

        /// <summary>
        /// Returns the base Rule type, so callers that need ConnectionStringLocation must cast the
        /// result.
        /// </summary>
        public static Rule CreateFromXml(XmlNode ldapNode)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(ldapNode);
            var name = ldapNode.Attributes["name"].Value;
            // The source attribute text goes to DataPointer.Create under the name "source"; a
            // missing attribute throws here.
            var source = DataPointer.Create("source", ldapNode.Attributes["source"].Value);

            return new ComponentLdapRule(name, ruleDetails, source);
        }
    }
}
