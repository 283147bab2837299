/*
 * Builds a propagation data flow rule from a callback method XML node and writes it back as a
 * method element. The shared rule attributes are read and written through CommonRuleDetails.
 */
using DalteNo.Utilities;
using DalteNo.Utilities;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy
{
    public class CallbackMethodRule : DataFlowRule
    {
        /// <summary>
        /// Fixes the event type to PROPAGATION with no tag command and no operation; only the name,
        /// details, target and sources vary.
        /// </summary>
        public CallbackMethodRule(string name, CommonRuleDetails ruleDetails,
            DataPointer target, DataPointer[] sources)
            : base(name, ruleDetails, SensorEventType.PROPAGATION, sources, target, TagCommand.NONE, OperationType.None)
        {
        }

        internal static CallbackMethodRule CreateFromXml(XmlNode callbackMethodNode)
        {
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(callbackMethodNode);

            string name = callbackMethodNode.Attributes?["name"]?.Value;

            // Without a name attribute, the method signature serves as the rule's name.
            if (name == null)
            {
                name = ruleDetails.MethodSignature;
            }

            DataPointer target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(callbackMethodNode, "target"));
            DataPointer[] sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(callbackMethodNode, "source"));

            return new CallbackMethodRule(name, ruleDetails, target, sources);
        }

        internal XElement ToXElement()
        {
            // A null Target or Sources becomes null content, which XElement skips, so that
            // attribute is left out rather than written empty.
            XElement methodNode =
                new XElement("method",
                    new XAttribute("name", Name),
                    Target?.ToXAttribute(),
                    Sources != null ? new XAttribute("source", DataPointer.GetSourcesAsString(Sources)) : null);

            _ruleDetails.AddXAttributes(methodNode);
            _ruleDetails.AddXElements(methodNode);

            return methodNode;
        }
    }
}
