/*
 * Builds an Assessment-type rule from a method element, using only its required name attribute and
 * the common rule details behind a fixed ActionCategory.
 */
using System.Xml;

namespace LanlaTra.Policy
{
    public class SkipViaScopeRule : Rule
    {
        public override string ActionCategory { get { return "SkipViaScopeRule"; } }

        public SkipViaScopeRule(string name, CommonRuleDetails ruleDetails)
            : base(name, RuleType.Assessment, ruleDetails)
        {
        }

        public static SkipViaScopeRule CreateFromXml(XmlNode node)
        {
            var name = node.Attributes["name"].Value;
            var details = CommonRuleDetails.CreateFromXml(node);
            return new SkipViaScopeRule(name, details);
        }
    }
}
