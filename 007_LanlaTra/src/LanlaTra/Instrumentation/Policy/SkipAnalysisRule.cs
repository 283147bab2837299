/*
 * Defines an assessment-type policy rule that carries a RestrictedToGet flag and reports its own
 * class name as its action category. CreateFromXml reads the name, common rule details and flag
 * from an XML node, then passes them to the constructor.
 */
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy
{
    public class SkipAnalysisRule : Rule
    {
        public bool RestrictedToGet { get; set; }

        public override string ActionCategory => nameof(SkipAnalysisRule);

        public SkipAnalysisRule(string name, bool restrictedToGet, CommonRuleDetails ruleDetails)
          : base(name, RuleType.Assessment, ruleDetails)
        {
            this.RestrictedToGet = restrictedToGet;
        }

        public static SkipAnalysisRule CreateFromXml(XmlNode node)
        {
            string name = node.Attributes["name"].Value;
            CommonRuleDetails commonDetails = CommonRuleDetails.CreateFromXml(node);
            // False is passed as the default value for this attribute.
            bool restrictedToGet = XmlUtils.GetBoolAttribute(node, "restrictedToGet", false);

            return new SkipAnalysisRule(
                name,
                restrictedToGet,
                commonDetails
            );
        }
    }
}
