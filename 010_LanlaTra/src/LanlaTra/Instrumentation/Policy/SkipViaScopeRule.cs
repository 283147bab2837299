using System.Xml;

namespace LanlaTra.Instrumentation.Policy
{
	/// <summary>
	/// This rule has the purpose of indicating that if an override exists
	/// that occurs while the containing method is on the stack,
	/// then that override call should be skipped.
	/// <para>For example, this rule was created to resolve the following case.
	/// In that scenario, an XLinq call of "Parse" has multiple overrides,
	/// and that "Parse" request was being evaluated for a call to LINQ.
	/// The evaluation of a LINQ call was resulting in the inspection of
	/// a completely different signature, "Load"
	/// </para>
	/// </summary>
	public class SkipViaScopeRule : Rule
	{
		/// <summary>
		/// This rule is tagged RuleType.Assessment.
		/// </summary>
		public override string ActionCategory => "SkipViaScopeRule";

		public SkipViaScopeRule(string name, CommonRuleDetails ruleDetails)
			: base(name, RuleType.Assessment, ruleDetails)
		{
		}

		public static SkipViaScopeRule CreateFromXml(XmlNode node)
		{
			// A missing name attribute throws NullReferenceException. The callers do not catch it.
			string name = node.Attributes["name"].Value;

			CommonRuleDetails details = CommonRuleDetails.CreateFromXml(node);
			return new SkipViaScopeRule(name, details);
		}
	}
}
