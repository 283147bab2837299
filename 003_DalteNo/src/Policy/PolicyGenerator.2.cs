/*
 * Turns mixed rule lists into single-line XML strings. GetXmlFromRules builds a "policy" document,
 * and GetInstrumentationXml builds an "instrumentation" document that reuses several of the same
 * section builders. Each section picks one rule kind from sigRules with OfType. sigRules must be
 * non-null, while raspRules may be null or empty. Every section is written even when it has no
 * rules, except "rasp", which is left out in that case.
 */
using DalteNo.Policy.Protect;
using DalteNo.Policy.Propagator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DalteNo.Policy
{
	public static class PolicyGenerator
	{
		public static string GetXmlFromRules(IList<Rule> sigRules, IList<ProtectRule> raspRules)
		{
			// Child sections appear in the order of this array.
			XDocument xDocument = new XDocument(new object[1]
			{
				new XElement("policy", new object[10]
				{
					GetControlXml(sigRules),
					GetSourcesXml(sigRules),
					GetPropagatorXml(sigRules),
					GetComponentsXml(sigRules),
					GetTechnologyXml(sigRules),
					GetSkipXml(sigRules),
					GetSkipViaScopeXml(sigRules),
					GetTriggerXml(sigRules),
					GetCallbackMethodsXml(sigRules),
					GetProtectRulesXml(raspRules)
				})
			});
			// DisableFormatting writes the document on one line with no added indentation or line
			// breaks.
			return xDocument.ToString(SaveOptions.DisableFormatting);
		}

		private static object GetProtectRulesXml(IList<ProtectRule> raspRules)
		{
			// XElement and XDocument skip null content, so returning null drops the whole "rasp"
			// element.
			if (raspRules == null || raspRules.Count == 0)
			{
				return null;
			}
			// The source attribute is left out when Source is null; the bool flags are written as
			// "true" or "false".
			return new XElement("rasp", new XElement("hook-methods", from m in raspRules
			select new XElement("m", new XAttribute("name", m.Name), new XAttribute("signature", m.MethodSignature), new XAttribute("hookAfter", m.HookAfter), new XAttribute("hookUnderAssess", m.AddProtectHookUnderAssess), (m.Source == null) ? null : m.Source.ToXAttribute(), new XAttribute("inherit", m.Inherit.ToString()))));
		}

		private static object GetCallbackMethodsXml(IList<Rule> sigRules)
		{
			IEnumerable<CallbackMethodRule> enumerable = sigRules.OfType<CallbackMethodRule>();
			return new XElement("callbacks", new XElement("callback-methods", from method in enumerable
			select method.ToXElement()));
		}

		private static XElement GetControlXml(IList<Rule> sigRules)
		{
			// Control rules sharing a Name form one tag-list whose tags attribute comes from the
			// first rule in that group. Example: rules "x"/tag "a" and "x"/tag "b" give one
			// tag-list id="x" tags="a" that holds both rule elements.
			IEnumerable<IGrouping<string, ControlRule>> source = from cr in sigRules.OfType<ControlRule>()
			group cr by cr.Name;
			return new XElement("tag-lists", from g in source
			select new XElement("tag-list", new XAttribute("id", g.Key), new XAttribute("tags", g.First().Tag), from rule in g
			select rule.ToXElement()));
		}

		private static XElement GetSourcesXml(IList<Rule> sigRules)
		{
			// Sorting by Name makes the section order independent of the input list order; OrderBy
			// keeps equal names in input order.
			IOrderedEnumerable<SourceRule> orderedEnumerable = from s in sigRules.OfType<SourceRule>()
			orderby s.Name
			select s;
			return new XElement("sources", from s in orderedEnumerable
			select s.ToXElement());
		}

		private static XElement GetPropagatorXml(IList<Rule> sigRules)
		{
			// Propagators are ordered by method signature rather than by name.
			IOrderedEnumerable<PropagatorRule> orderedEnumerable = from p in sigRules.OfType<PropagatorRule>()
			orderby p.MethodSignature
			select p;
			return new XElement("propagators", from p in orderedEnumerable
			select p.ToXElement());
		}

		private static XElement GetComponentsXml(IList<Rule> sigRules)
		{
			IEnumerable<ComponentDatabaseRule> enumerable = sigRules.OfType<ComponentDatabaseRule>();
			IEnumerable<ComponentLdapRule> enumerable2 = sigRules.OfType<ComponentLdapRule>();
			IEnumerable<ComponentWsRule> enumerable3 = sigRules.OfType<ComponentWsRule>();
			// The database, ldap and ws elements are always written, even when empty.
			return new XElement("components", new XElement("database", from db in enumerable
			select db.ToXElement()), new XElement("ldap", from ldap in enumerable2
			select ldap.ToXElement()), new XElement("ws", from ws in enumerable3
			select ws.ToXElement()));
		}

		private static XElement GetTechnologyXml(IList<Rule> sigRules)
		{
			IEnumerable<TechnologyRule> rules = sigRules.OfType<TechnologyRule>();
			return new XElement("technologies", from tech in rules
			select tech.ToXElement());
		}

		private static XElement GetSkipXml(IList<Rule> sigRules)
		{
			IEnumerable<SkipAnalysisRule> enumerable = sigRules.OfType<SkipAnalysisRule>();
			return new XElement("skip-analysis", from skip in enumerable
			select new XElement("method", new XAttribute("name", skip.Name), new XAttribute("signature", skip.MethodSignature), new XAttribute("restrictedToGet", skip.RestrictedToGet), new XAttribute("actionId", skip.ActionId)));
		}

		private static XElement GetSkipViaScopeXml(IList<Rule> sigRules)
		{
			IEnumerable<SkipViaScopeRule> enumerable = sigRules.OfType<SkipViaScopeRule>();
			return new XElement("skip-via-scope", from skip in enumerable
			select new XElement("method", new XAttribute("name", skip.Name), new XAttribute("signature", skip.MethodSignature), new XAttribute("actionId", skip.ActionId)));
		}

		private static XElement GetTriggerXml(IList<Rule> sigRules)
		{
			// Trigger rules sharing a Name become one "rule" whose pattern holds one event per
			// rule. A group is never empty, so FirstOrDefault yields the first rule's
			// StackBlacklist, and the blacklists of the other rules are not written.
			IEnumerable<IGrouping<string, TriggerRule>> source = from t in sigRules.OfType<TriggerRule>()
			group t by t.Name;
			return new XElement("rules", from tg in source
				let stackBlacklist = tg.Select((TriggerRule t) => t.StackBlacklist).FirstOrDefault()
				select new XElement("rule", new XAttribute("id", tg.Key), new XElement("pattern", from t in tg
				select t.GetEventAsXElement()), stackBlacklist.ToXElement()));
		}

		/// <summary>
		/// Takes List rather than IList because GetCommonInstrumentationXml requires a List.
		/// </summary>
		public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
		{
			XDocument xDocument = new XDocument(new object[1]
			{
				new XElement("instrumentation", new object[6]
				{
					GetCommonInstrumentationXml(sigRules),
					GetComponentsXml(sigRules),
					GetTechnologyXml(sigRules),
					GetSkipXml(sigRules),
					GetSkipViaScopeXml(sigRules),
					GetProtectRulesXml(raspRules)
				})
			});
			return xDocument.ToString(SaveOptions.DisableFormatting);
		}

		private static XElement GetCommonInstrumentationXml(List<Rule> sigRules)
		{
			// Skip rules are left out of "sensors" because GetSkipXml and GetSkipViaScopeXml write
			// them in their own sections of the same document. The capacity is preset to the full
			// input count.
			List<Rule> list = new List<Rule>(sigRules.Count);
			foreach (Rule sigRule in sigRules)
			{
				if (!(sigRule is SkipAnalysisRule) && !(sigRule is SkipViaScopeRule))
				{
					list.Add(sigRule);
				}
			}
			return new XElement("sensors", from r in list
			select r.GetCommonInstrumentationXml());
		}
	}
}
