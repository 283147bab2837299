using System.Collections.Generic;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// A dataflow rule that tags data passing through a method as sanitized or validated, in place
    /// of tracking a new event.
    /// </summary>
    public class ControlRule : DataflowRule
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ControlRule));

        /// <summary>
        /// Gets or sets the tags associated with this rule.
        /// </summary>
        public EventTag[] Tags { get; set; }

        /// <summary>
        /// Returns the category to use when reporting an action taken with this rule.
        /// </summary>
        public override string ActionCategory => nameof(ControlRule);

        /// <summary>
        /// Initialize a new instance of the <see cref="ControlRule"/> class.
        /// </summary>
        /// <param name="name">The name of the rule.</param>
        /// <param name="ruleDetails">Optional additional rule details.</param>
        /// <param name="tags">An array of strings to identify this security control.</param>
        /// <param name="target">The target data flow pointer.</param>
        /// <param name="sources">An array of source data flow pointers.</param>
        /// <param name="tagCommand">The tag command.</param>
        /// <param name="stackDenyList">An optional stack denial rule to apply to these rules.</param>
        public ControlRule(string name, CommonRuleDetails ruleDetails, EventTag[] tags, DataPointer target, DataPointer[] sources, TagCommand tagCommand, StackDenylist stackDenyList)
            : base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, stackDenyList, OperationType.None, RuleType.Assessment)
        {
            // Tags is stored as given; an empty array is allowed and only warned about by
            // CreateFromXml.
            Tags = tags;
        }

        /// <summary>
        /// Returns true if valid; false otherwise.
        /// </summary>
        /// <returns>True if valid; false otherwise</returns>
        public bool IsValid()
        {
            // Sources and target come from XML attributes, so a method node missing either yields
            // a rule that fails this check.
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

        /// <summary>
        /// Returns one rule per "method" child, all sharing the list's id, tags and tag command; a
        /// list with no methods gives an empty result.
        /// </summary>
        internal static List<ControlRule> CreateFromXml(XmlNode tagListNode)
        {
            // Throws if the node has no "id" attribute, since the indexer then returns null.
            var name = tagListNode.Attributes["id"].Value;

            var tags = EventTagStringConverter.CreateTagListFromXml(tagListNode, "tags");
            // No tags is logged but not rejected, so the rules are still created.
            if (tags.Length == 0)
            {
                Logger.Warn("Empty tag found for control rule with name:{0}", name);
            }

            // The command comes from the id text alone: any id containing "validators" makes every
            // rule in the list a validator, otherwise a sanitizer.
            var tagCommand = TagCommand.CONTROL_SANITIZER;
            if (name.Contains("validators"))
            {
                tagCommand = TagCommand.CONTROL_VALIDATOR;
            }

            var result = new List<ControlRule>();

            foreach (XmlNode methodNode in tagListNode.SelectNodes("method"))
            {
                var ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);

                var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(methodNode, "target"));
                var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(methodNode, "source"));

                // The deny list is read per method node, so methods in one list can exclude
                // different stacks.
                var stackDenyList = StackDenylist.CreateFromXml(methodNode);

                result.Add(new ControlRule(name, ruleDetails, tags, target, sources, tagCommand, stackDenyList));
            }

            return result;
        }
    }
}
