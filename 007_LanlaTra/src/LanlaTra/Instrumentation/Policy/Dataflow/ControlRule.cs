/*
 * Defines control rules, which mark a hooked method as a sanitizer or validator by tagging its
 * data, and builds them from a configuration XML element. One tag-list element yields one rule per
 * method child, and all of those rules share the list's id as their name, its tag array and its
 * tag command.
 */
using System.Collections.Generic;
using System.Xml;
using DalteNo.Configurations.Utilities;
using DalteNo.Model;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Serialization;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    public class ControlRule : DataFlowRule
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("ControlRule");

        public EventTag[] Tags { get; set; }
        public override string ActionCategory => "ControlRule";

        public ControlRule(string name, CommonRuleDetails ruleDetails, EventTag[] tags, DataPointer target, DataPointer[] sources, TagCommand tagCommand, StackDenylist stackDenyList)
            : base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, stackDenyList)
        {
            Tags = tags;
        }

        public bool IsValid()
        {
            // A rule counts as valid only when both a source list and a target were parsed.
            bool valid = Sources != null;
            if (valid)
            {
                // valid if a target exists
                valid = Target != null;
            }
         
            return valid;
        }

        internal static List<ControlRule> CreateFromXml(XmlNode tagListNode)
        {
            string tagListId = tagListNode.Attributes.GetNamedItem("id").Value;

            EventTag[] tags = EventTagStringConverter.CreateTagListFromXml(tagListNode, "tags");
            // An empty tag list is only logged; rules are still created with it.
            if (tags.Length == 0)
            {
                Logger.Warn("Empty tag found for control rule with name:{0}", tagListId);
            }

            TagCommand tagCommand = TagCommand.CONTROL_SANITIZER;

            // The command defaults to sanitizer and switches to validator when the id contains
            // "validators", using a case-sensitive substring test.
            if (tagListId.Contains("validators"))
            {
                tagCommand = TagCommand.CONTROL_VALIDATOR;
            }

            // Map the method to control rules.
            List<ControlRule> rules = new();
            // A tag list with no method children returns an empty list.
            foreach (XmlNode methodNode in tagListNode.SelectNodes("method"))
            {
                CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);
                DataPointer target = DataPointer.CreateTarget(methodNode.GetAttributeValue("target"));
                DataPointer[] sources = DataPointer.CreateSourceList(methodNode.GetAttributeValue("source"));
                StackDenylist stackDenyList = StackDenylist.CreateFromXml(methodNode);
                rules.Add(new ControlRule(tagListId, ruleDetails, tags, target, sources, tagCommand, stackDenyList));
            }

            return rules;
        }
    }
}
