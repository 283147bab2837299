/*
 * Builds an Assessment-type rule from a method element, carrying its name, the common rule details
 * and a restrictedToGet flag.
 */
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Policy
{
    public class SkipAnalysisRule : Rule
    {
        public bool RestrictedToGet { get; set; }

        public override string ActionCategory { get { return "SkipAnalysisRule"; } }

        public SkipAnalysisRule(string name, bool restrictedToGet, CommonRuleDetails ruleDetails) : base(name, RuleType.Assessment, ruleDetails)
        {
            RestrictedToGet = restrictedToGet;
        }

        public static SkipAnalysisRule CreateFromXml(XmlNode node)
        {
            // A method element without a name attribute makes this throw a NullReferenceException.
            var name = node.Attributes["name"].Value;
            var details = CommonRuleDetails.CreateFromXml(node);
            // The flag defaults to false when the attribute is absent.
            var restrictedToGet = XmlUtils.GetBoolAttribute(node,"restrictedToGet",false);
            return new SkipAnalysisRule(name, restrictedToGet, details);
        }
    }
}
