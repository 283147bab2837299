using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages;
using DalteNo.Logs;
using DalteNo.Model;

namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// A control (security control) rule. This rule affects the input to and output from
    /// its source methods. It 'tags' the event based on the method call and the input/output
    /// </summary>
    /// <seealso cref="DataFlowRule" />
    /// <seealso cref="SecurityControlAction" />
    public class ControlRule : DataFlowRule
    {
        /// <summary>
        /// Gets or sets the event tag applied by this rule
        /// </summary>
        /// <value>The tag.</value>
        public string Tag
        {
            get; set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlRule"/> class.
        /// </summary>
        /// <param name="name">The name of the rule.</param>
        /// <param name="ruleDetails">The details that govern the behavior of this rule.</param>
        /// <param name="tag">The tag produced by this rule.</param>
        /// <param name="target">The target pointer for this rule.</param>
        /// <param name="sources">The source pointers for this rule.</param>
        /// <param name="tagCommand">The command for the tag this rule produces.</param>
        public ControlRule(string name, CommonRuleDetails ruleDetails, string tag, DataPointer target,
            DataPointer[] sources, TagCommand tagCommand) : base(name, ruleDetails, SensorEventType.TAG, sources, target, tagCommand, OperationType.None)
        {
            this.Tag = tag;
        }

        /// <summary>
        /// Determines whether this instance is valid.
        /// </summary>
        /// <returns><c>true</c> if this instance is valid, <c>false</c> otherwise.</returns>
        public bool IsValid()
        {
            // A rule needs at least one source and a target; disabled placeholders have neither.
            if (Sources == null || Sources.Length == 0)
            {
                return false;
            }
            if (Target == null)
            {
                return false;
            }
            return true;
        }

        internal static List<ControlRule> CreateFromXml(XmlNode controlNode)
        {
            // Throws NullReferenceException if the node lacks an "id" or "tags" attribute; both
            // are required.
            var ruleName = controlNode.Attributes["id"].Value;
            // Takes the raw attribute as a single tag, so a comma-separated list is logged as
            // unrecognized and kept as-is rather than split.
            var parsedTags = EventTags.GetEventTag(controlNode.Attributes["tags"].Value);

            // An empty tag is only logged; the rules below are still built with it.
            if (String.IsNullOrEmpty(parsedTags))
            {
                Logging.LogWarning("Emtpy tag found for control rule with name:{0}", ruleName);
            }

            var tagCommand = TagCommand.CONTROL_SANITIZER;
            // A substring match on the id: any id containing "validators" produces validator
            // rules, and every other id produces sanitizer rules.
            if (ruleName.Contains("validators"))
            {
                tagCommand = TagCommand.CONTROL_VALIDATOR;
            }

            var rules = new List<ControlRule>();
            foreach (XmlNode signature in controlNode.SelectNodes("method"))
            {
                CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(signature);
                if (!ruleDetails.Enabled)
                {
                    // Disabled methods still produce a placeholder rule with no target or sources,
                    // which fails IsValid, so the list keeps one entry per method element.
                    rules.Add(new ControlRule(ruleName, ruleDetails, null, null, null, TagCommand.NONE));
                    continue;
                }

                DataPointer target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(signature, "target"));
                DataPointer[] sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(signature, "source"));

                rules.Add(new ControlRule(ruleName, ruleDetails, parsedTags, target, sources, tagCommand));
            }

            return rules;
        }

        /// <summary>
        /// Needs a non-null Target, so it can only be called on rules that pass IsValid.
        /// </summary>
        internal XElement ToXml()
        {
            // Create the inner method element and write the out attributes
            var method = new XElement("method", Target.ToXAttribute(), new XAttribute("source", DataPointer.GetSourcesAsString(Sources)));
            RuleDetails.AddXAttributes(method);
            RuleDetails.AddXElements(method);
            return method;
        }
    }

    /// <summary>
    /// Class ControlRuleBuilder.
    /// </summary>
    public static class ControlRuleBuilder
    {
        /// <summary>
        /// Creates a validator rule from a team server event.
        /// </summary>
        /// <param name="validator">The validator object from a team server.</param>
        /// <returns>ControlRule.</returns>
        public static ControlRule CreateForValidatorFromTeamServer(Validator validator)
        {
            if (validator == null)
            {
                return null;
            }

            var sources = ParseAndValidateApiFromTeamServer(validator.Api);
            if (sources == null)
            {
                return null;
            }

            var sourceList = ConvertSourcesFromInt(sources);
            // A validator reports on its first unstarred parameter, so the target mirrors the
            // first source's index rather than the return value.
            var target = new DataPointer("target", DataPointerType.Parameter, sourceList[0].ParameterIndex);
            var ruleId = CreateSafeRuleIdFromApiName(validator.Api);

            return new ControlRule("validator", new CommonRuleDetails(ruleId, -1, true, false, true, false, false,
                null), EventTags.LimitedChars, target, sourceList, TagCommand.CONTROL_VALIDATOR);
        }

        /// <summary>
        /// Creates a sanitizer rule from a team server event.
        /// </summary>
        /// <param name="sanitizer">The sanitizer object from a team server.</param>
        /// <returns>ControlRule.</returns>
        public static ControlRule CreateForSanitizerFromTeamServer(Sanitizer sanitizer)
        {
            if (sanitizer == null)
            {
                return null;
            }

            var sources = ParseAndValidateApiFromTeamServer(sanitizer.Api);
            if (sources == null)
            {
                return null;
            }
            var sourceList = ConvertSourcesFromInt(sources);
            var ruleId =  CreateSafeRuleIdFromApiName(sanitizer.Api);

            // A sanitizer tags its return value, while a validator targets a parameter.
            return new ControlRule("sanitizer", new CommonRuleDetails(ruleId, -1, true, false, true, false, false,
                null), EventTags.CustomEncoded, new DataPointer("target", DataPointerType.Return), sourceList, TagCommand.CONTROL_SANITIZER);
        }

        /// <summary>
        /// Converts the incoming API (signature name) from the team server into
        /// an array of integers indicating the sources.
        /// </summary>
        /// <param name="api">The signature string for the api, e.g.
        /// SomeClass.SomeMethod(System.String*,System.String,System.String*).</param>
        /// <returns>System.Int32[].</returns>
        private static int[] ParseAndValidateApiFromTeamServer(string api)
        {
            try
            {
                var paramsStart = api.IndexOf("(", StringComparison.Ordinal);
                var paramsEnd = api.IndexOf(")", StringComparison.Ordinal);

                // Assumes the signature holds "(" before ")"; if either is missing, Substring
                // throws and the catch below turns it into null. "()" yields one empty entry,
                // which counts as index 0.
                var parameters = api.Substring(paramsStart + 1, paramsEnd - paramsStart - 1).Split(',');
                List<string> parameterList = parameters.Select(p => p.Trim()).ToList();

                List<int> indexList = new List<int>();

                for (int i = 0; i < parameterList.Count; i++)
                {
                    // A trailing "*" marks a parameter that is not a source. For example,
                    // "M(System.String*,System.String)" yields sources [1].
                    if (!parameterList[i].EndsWith("*"))
                    {
                        indexList.Add(i);
                    }
                }

                // A signature whose every parameter is starred has no sources, and callers treat
                // null as "build no rule".
                if (indexList.Count == 0)
                {
                    return null;
                }

                return indexList.ToArray();
            }
            catch (Exception exception)
            {
                Logging.LogWarning("Error parsing source parameters in security control signature({0}). Exception: {1}",
                    api, exception);
                return null;
            }
        }

        /// <summary>
        /// Converts the list of parameter indices into an array of data pointers all with
        /// the same data source (parameter).
        /// </summary>
        /// <param name="parameterIndices">The array of parameter indices.</param>
        /// <returns>An array of data pointers for the corresponding array of parameters.</returns>
        private static DataPointer[] ConvertSourcesFromInt(int[] parameterIndices)
        {
            var list = new List<DataPointer>();
            // The index advances inside the body; the output keeps the input order one-for-one.
            for (int i = 0; i < parameterIndices.Length;)
            {
                list.Add(new DataPointer("source", DataPointerType.Parameter, parameterIndices[i]));
                ++i;
            }

            return list.ToArray();
        }

        private static string CreateSafeRuleIdFromApiName(string api)
        {
            if (string.IsNullOrEmpty(api))
            {
                return null;
            }

            // Only the "*" source markers are stripped to form the id, so two signatures that
            // differ only in their stars get the same id.
            return api.Replace("*", string.Empty);
        }
    }
}
