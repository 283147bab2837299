/*
 * Turns XML method nodes into propagation data-flow rules and writes them back as "method"
 * elements. Create reads the shared details first, then the name, target and source attributes,
 * and passes them to the constructor. ToXml goes the other way: it writes the name, target and
 * source attributes, then appends the elements held by the shared details.
 */
using RuleXml = System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    public class CallbackMethodRule : DataFlowRule
    {
        /// <summary>
        /// Fixes the event type to PROPAGATION, with no tag command and no operation type; only the
        /// name, details, target and sources vary.
        /// </summary>
        public CallbackMethodRule(string name, CommonRuleDetails ruleDetails, DataPointer target, DataPointer[] sources)
            : base(name, ruleDetails, SensorEventType.PROPAGATION, sources, target, TagCommand.NONE, OperationType.None)
        {
        }

        internal static CallbackMethodRule Create(RuleXml.XmlNode node)
        {
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(node);

            // A missing attribute collection or "name" attribute leaves name null, so the method
            // signature from the details becomes the rule name.
            string name = null;
            if (node.Attributes != null && node.Attributes["name"] != null)
                name = node.Attributes["name"].Value;

            if (name == null)
                name = ruleDetails.MethodSignature;

            DataPointer target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));
            DataPointer[] sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(node, "source"));
            return new CallbackMethodRule(name, ruleDetails, target, sources);
        }

        internal XElement ToXml()
        {
            // A null Target or Sources gives a null content item, which XElement skips, so that
            // attribute is simply left out.
            XElement element = new XElement(
                "method",
                new XAttribute("name", Name),
                Target == null ? null : Target.ToXAttribute(),
                Sources == null ? null : new XAttribute("source", DataPointer.GetSourcesAsString(Sources))
            );
            // Common elements are appended before child elements, fixing their order in the
            // output.
            this.RuleDetails.AddCommonElements(element);
            this.RuleDetails.AddChildElements(element);
            return element;
        }

    }
}
