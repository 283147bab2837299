/*
 * Turns one XML policy node into a list of dataflow control rules, one per child method element.
 * CreateFromXml reads the node's id and tag list once and picks the tag command from the id. Every
 * rule from the same node therefore shares the name, the same tags array instance and the command.
 * Each rule gets its own details, target, sources and stack denylist, parsed from its own method
 * element.
 */
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using NLog;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.Policy.Dataflow
{
    public class ControlRule : DataFlowRule
    {

        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("ControlRule");
        
        /// <summary>
        /// Rules built by one CreateFromXml call all hold the same array, so changing its contents
        /// changes every one of them.
        /// </summary>
        public string[] Tags { get; set; }

        public override string ActionCategory { get => "ControlRule"; }

        public ControlRule(string name, CommonRuleDetails ruleDetails, string[] tags, DataPointer target, DataPointer[] sources, TagCommand tagCommand,StackDenylist stackDenyList) : base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, stackDenyList, OperationType.None)
        {
            Tags = tags;
        }

        /// <summary>
        /// Only checks that both pointers are non-null; CreateFromXml adds rules without calling
        /// it.
        /// </summary>
        public bool IsValid() => Sources != null && Target != null;

        /// <summary>
        /// Uses a common parent node for all <method></method> nodes
        /// and returns one control rule for each of them.
        /// </summary>
        /// <param name="tagListNode">Common parent node for control flow methods</param>
        /// <returns>A list of control rules</returns>
        internal static List<ControlRule> CreateFromXml(XmlNode tagListNode)
        {
            // A node without an id attribute gets null from the indexer and throws here.
            var name = tagListNode.Attributes["id"].Value;
            
            var tags = EventTags.CreateTagListFromXml(tagListNode, "tags");

            // A missing or empty tag list only logs a warning; the rules are still built with it.
            if (tags == null || tags.Length == 0)
            {
                Logger.Warn("Empty tag found for control rule with name:{0}", name);
            }

            var tagCommand = TagCommand.CONTROL_SANITIZER;
            // Ordinal, case-sensitive substring test: an id such as input-validators gives
            // CONTROL_VALIDATOR, while Input-Validators or any id without the substring stays
            // CONTROL_SANITIZER.
            if (name.Contains("validators"))
            {
                tagCommand = TagCommand.CONTROL_VALIDATOR;
            }
            var returnValue = new List<ControlRule>();

            // Only direct child elements named method count; with none, an empty list is returned.
            var methodNodes = tagListNode.SelectNodes("method");
            foreach (XmlNode methodNode in methodNodes)
            {
                var ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);

                var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(methodNode, "target"));
                var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(methodNode, "source"));
                var stackDenylist = StackDenylist.CreateFromXml(methodNode);

                returnValue.Add(new ControlRule(name, ruleDetails, tags, target, sources, tagCommand, stackDenylist));
            }

            return returnValue;
        }

    }
}
