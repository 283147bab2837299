using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Defines a rule which will allow dead zones to be triggered by specific annotations.
    /// </summary>
    public class SkipAnalysisRule : Rule
    {
        /// <summary>
        /// Gets or sets a value indicating whether the value will only be assessed on GETs
        /// </summary>
        public bool RestrictedToGet { get; set; }

        /// <summary>
        /// Gets the category for this rule, used in logging
        /// </summary>
        public override string ActionCategory => "SkipAnalysisRule";

        /// <summary>
        /// Creates a new <see cref="SkipAnalysisRule"/> instance.
        /// </summary>
        /// <param name="name">Rule's name</param>
        /// <param name="restrictedToGet">Whether the restriction applies only to GETs</param>
        /// <param name="ruleDetails">Rule's details</param>
        public SkipAnalysisRule(string name, bool restrictedToGet, CommonRuleDetails ruleDetails)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            RestrictedToGet = restrictedToGet;
        }

        /// <summary>
        /// Generates a new <see cref="SkipAnalysisRule"/> using relevant information obtained from a policy file.
        /// </summary>
        /// <param name="node">The XmlNode containing the rule properties</param>
        public static SkipAnalysisRule CreateFromXml(XmlNode node)
        {
            string name = node.Attributes["name"].Value;
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(node);
            bool shouldRestrictToGet = XmlUtils.GetBoolAttribute(node, "restrictedToGet", false);
            return new SkipAnalysisRule(name, shouldRestrictToGet, ruleDetails);
        }
    }
}
