/*
 * Builds sanitizer and validator control rules from an XML tag-list node and writes them back as
 * "method" elements. CreateFromXml reads the list's id and tags attributes once, picks the command
 * from the id, then makes one ControlRule per "method" child, turning its target and source
 * attributes into DataPointers. Disabled entries still yield a rule, but with no tag, no pointers
 * and the NONE command. IsValid checks that both pointers exist, which ToXElement needs because it
 * calls Target directly.
 */
using DalteNo.Directives;
using DalteNo.Policy.Dataflow;
using DalteNo.Settings;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class ControlRule : DataFlowRule
    {
        public string Tag { get; set; }

        public ControlRule(string name, CommonRuleDetails ruleDetails, string tag, DataPointer target, DataPointer[] sources, TagCommand tagCommand) :
            base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, OperationType.None)
        {
            Tag = tag;
        }

        /// <summary>
        /// True only when both Sources and Target are set; rules built from disabled or
        /// pointer-less entries fail this check.
        /// </summary>
        public bool IsValid()
        {
            if(Sources == null)
            {
                return false;
            }
            
            if(Target == null)
            {
                return false;
            }

            return true;
        }

        internal static List<ControlRule> CreateFromXml(System.Xml.XmlNode tagListNode)
        {
            // The node must carry both "id" and "tags" attributes, because their values are read
            // without a null check.
            string tagListName = tagListNode.Attributes["id"].Value;

            // Unknown tag names come back unchanged, so only an empty attribute value leads to the
            // warning below.
            string tag = EventTags.GetEventTag(tagListNode.Attributes["tags"].Value);
            if (string.IsNullOrEmpty(tag))
            {
                Logging.LogWarning("Emtpy tag found for control rule with name:{0}", tagListName);
            }

            TagCommand command = TagCommand.CONTROL_SANITIZER;
            // The match is case-sensitive and may fall anywhere in the id, so "xss-validators"
            // gives CONTROL_VALIDATOR while "Validators" stays a sanitizer.
            if (tagListName.Contains("validators"))
            {
                command = TagCommand.CONTROL_VALIDATOR;
            }

            var controlRules = new List<ControlRule>();
            foreach (XmlNode node in tagListNode.SelectNodes("method"))
            {
                var ruleDetails = CommonRuleDetails.CreateFromXml(node);
                if (!ruleDetails.Enabled)
                {
                    controlRules.Add(new ControlRule(tagListName, ruleDetails,
                                                    null,
                                                    null, null,
                                                    TagCommand.NONE));
                    continue;
                }

                string targetString = XmlUtils.GetAttributeValue(node, "target");
                string sourceString = XmlUtils.GetAttributeValue(node, "source");

                // An empty target or source attribute gives null here, which later makes IsValid
                // return false.
                var target = DataPointer.CreateTarget(targetString);
                var sources = DataPointer.CreateSourceList(sourceString);

                controlRules.Add(new ControlRule(tagListName, ruleDetails,
                                            tag,
                                            target, sources,
                                            command));
            }

            return controlRules;
        }

        internal XElement ToXElement()
        {
            // The tag is not written here; a null attribute from ToXAttribute is dropped by
            // XElement, so an unknown pointer type simply omits the target.
            XElement element = new XElement("method",
                Target.ToXAttribute(),
                new XAttribute("source", DataPointer.GetSourcesAsString(Sources)));

            _ruleDetails.AddXAttributes(element);
            _ruleDetails.AddXElements(element);

            return element;
        }
    }
}
