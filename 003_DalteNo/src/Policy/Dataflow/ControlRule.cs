/*
 * Builds data-flow control rules (sanitizers or validators) from XML policy nodes and writes them
 * back as XML elements. CreateFromXml reads one tag-list node, resolves its tags attribute once
 * through EventTags, picks the validator or sanitizer command from the id, and returns one
 * ControlRule per child method element. Disabled methods get a rule with null tag, target and
 * sources, so IsValid reports false for them. Enabled methods parse their target and source
 * attributes into DataPointers, and ToXElement serialises those back with the common details.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// The event type is always TAG and the operation type is always None. Only Tag, target,
    /// sources and the command differ between instances.
    /// </summary>
    public class ControlRule : DataFlowRule
    {
        public string Tag { get; set; }

        public ControlRule(string name, CommonRuleDetails ruleDetails, string tag, DataPointer target, DataPointer[] sources, TagCommand tagCommand) 
            : base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, OperationType.None)
        {
            Tag = tag;
        }

        /// <summary>
        /// A rule is valid only when both Sources and Target are set, so the disabled rules made by
        /// CreateFromXml are never valid.
        /// </summary>
        public bool IsValid()
        {
            if (Sources == null)
            {
                return false;
            }
            if (Target == null)
            {
                return false;
            }

            return true;
        }

        internal static List<ControlRule> CreateFromXml(XmlNode tagListNode)
        {
            // The attribute indexer yields null for a missing attribute, so a node without id or
            // tags throws NullReferenceException here.
            string name = tagListNode.Attributes["id"].Value;
            // comma-separated list of taggables
            string tag = EventTags.GetEventTag(tagListNode.Attributes["tags"].Value);
            // An empty tag is only logged, and every method under the node still becomes a rule
            // carrying that empty tag.
            if (string.IsNullOrEmpty(tag))
            {
                Logging.LogWarning("Emtpy tag found for control rule with name:{0}", name);
            }
            TagCommand tagCommand = TagCommand.CONTROL_SANITIZER;
            // This is a case-sensitive substring test. For example, id "aspnet-validators" gives
            // CONTROL_VALIDATOR, while "aspnet-Validators" or any other id stays
            // CONTROL_SANITIZER.
            if (name.Contains("validators"))
            {
                tagCommand = TagCommand.CONTROL_VALIDATOR;
            }

            List<ControlRule> controlRuleList = new List<ControlRule>();

            foreach (XmlNode method in tagListNode.SelectNodes("method"))
            {
                CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(method);

                if (!ruleDetails.Enabled)
                {
                    // If the control rule is not enabled, then there is
                    // no need to further dissect.
                    controlRuleList.Add(new ControlRule(name, ruleDetails, null, null, null, TagCommand.NONE));
                }
                else
                {
                    DataPointer target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(method, "target"));

                    DataPointer[] sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(method, "source"));

                    controlRuleList.Add(new ControlRule(name, ruleDetails, tag, target, sources, tagCommand));
                }
            }

            return controlRuleList;
        }

        /// <summary>
        /// Call this only on rules where IsValid is true, because Target is dereferenced directly.
        /// </summary>
        internal XElement ToXElement()
        {
            XElement element = new XElement("method",
                Target.ToXAttribute(),
                new XAttribute("source", DataPointer.GetSourcesAsString(Sources)));

            // Common-detail attributes are added before child elements, both on the same method
            // element.
            RuleDetails.AddXAttributes(element);
            RuleDetails.AddXElements(element);
            return element;
        }
    }
}
