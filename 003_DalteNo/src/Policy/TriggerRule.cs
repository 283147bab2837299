/*
 * Describes an assessment rule that matches a method call by patterns on the target object, the
 * parameters and the return value, with parameter patterns joined by an and/or connector.
 * CreateFromXml reads these from an event node, and GetEventAsXElement writes the same shape back
 * for PolicyGenerator's trigger section. AssessSourceDescription is computed in the constructor,
 * while Parameters is still null, so it must be recomputed with SetSourceDescription after
 * Parameters is assigned; AddParamsPatternToRule does this. A rule created with enabled false has
 * only its name, details and blacklist.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
	public class TriggerRule : Rule, IAssessRuleInfo
	{
		/// <summary>
		/// Read from the method node's className attribute and written back only when non-empty.
		/// </summary>
		public string InstanceOfClassName;
		public ObjectPattern ThisObject { get; set; }

		public ObjectPattern[] Parameters { get; set; }

		public ObjectPattern ReturnObject { get; set; }

		public bool PerformPreMatchSubstring { get; set; }

		public PatternConnector Connector { get; set; }

		public StackBlacklist StackBlacklist { get; set; }

		public bool RequiresSystemWebHeaderCheckingDisabled { get; set; }

		public SensorEventType AssessEventType
		{
			get
			{
				return SensorEventType.METHOD;
			}
		}

		public string AssessEventTypeDescription
		{
			get
			{
				return "TRIGGER";
			}
		}

		public string AssessSourceDescription { get; private set; }

		public string AssessTargetDescription
		{
			get
			{
				return null;
			}
		}

		public TriggerRule(string name, CommonRuleDetails ruleDetails, StackBlacklist blacklist)
			: base(name, RuleType.Assessment, ruleDetails)
		{
			StackBlacklist = blacklist;
			// Parameters is always null here, so this yields "O" until SetSourceDescription runs.
			AssessSourceDescription = GetSourceDescription();
		}

		private string GetSourceDescription()
		{
			// ParameterIndex is one-based and the description is zero-based. Example: indices 2
			// and 3 give "P1,P2". With four or more patterns the numbers are joined without the
			// "P" prefix, so indices 1 to 4 give "0,1,2,3".
			if (Parameters == null || Parameters.Length == 0)
			{
				return "O";
			}
			if (Parameters.Length == 1)
			{
				// Gives the same "P0" that the general formula below would give for index 1.
				if (Parameters[0].ParameterIndex == 1)
				{
					return "P0";
				}
				return $"P{Parameters[0].ParameterIndex - 1}";
			}
			if (Parameters.Length == 2)
			{
				return $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1}";
			}
			if (Parameters.Length == 3)
			{
				return $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1},P{Parameters[2].ParameterIndex - 1}";
			}
			return string.Join(",", (from p in Parameters
			select Convert.ToString(p.ParameterIndex - 1)).ToArray());
		}

		public void SetSourceDescription()
		{
			AssessSourceDescription = GetSourceDescription();
		}

		public static TriggerRule CreateFromXml(string name, StackBlacklist blacklist, bool enabled, XmlNode eventNode)
		{
			XmlNode xmlNode = eventNode.SelectSingleNode("method");
			CommonRuleDetails commonRuleDetails = CommonRuleDetails.CreateFromXml(xmlNode);
			TriggerRule triggerRule = new TriggerRule(name, commonRuleDetails, blacklist);
			// When disabled, patterns, flags and the class name are not parsed, so those
			// properties keep their defaults.
			if (enabled)
			{
				triggerRule.PerformPreMatchSubstring = XmlUtils.GetBoolAttribute(eventNode, "performPreMatchSubstring", false);
				triggerRule.InstanceOfClassName = XmlUtils.GetAttributeValue(xmlNode, "className");
				triggerRule.ThisObject = CreateObjectPattern(eventNode.SelectSingleNode("object"));
				AddParamsPatternToRule(triggerRule, eventNode);
				triggerRule.ReturnObject = CreateObjectPattern(eventNode.SelectSingleNode("return"));
				// This is true only for an exact match with one of the four header-setting
				// signatures listed in IsSystemWebHeaderInjectionRule.
				triggerRule.RequiresSystemWebHeaderCheckingDisabled = IsSystemWebHeaderInjectionRule(commonRuleDetails.MethodSignature);
			}
			return triggerRule;
		}

		private static void AddParamsPatternToRule(TriggerRule rule, XmlNode eventNode)
		{
			XmlNode xmlNode = eventNode.SelectSingleNode("params");
			if (xmlNode == null)
			{
				return;
			}
			XmlAttribute xmlAttribute = xmlNode.Attributes["connector"];
			// Without a connector attribute, Connector keeps its existing value; any value other
			// than "or" means and.
			if (xmlAttribute != null)
			{
				if (xmlAttribute.Value == "or")
				{
					rule.Connector = PatternConnector.OrConnector;
				}
				else
				{
					rule.Connector = PatternConnector.AndConnector;
				}
			}
			List<ObjectPattern> list = new List<ObjectPattern>();
			foreach (XmlNode item in xmlNode.SelectNodes("param"))
			{
				ObjectPattern objectPattern = CreateObjectPattern(item);
				// Every param needs an integer index attribute. A missing attribute throws
				// NullReferenceException, and non-numeric text throws FormatException from
				// int.Parse.
				string value = item.Attributes["index"].Value;
				objectPattern.ParameterIndex = int.Parse(value);
				list.Add(objectPattern);
			}
			// A params element with no param children gives an empty array, and the description
			// stays "O".
			rule.Parameters = list.ToArray();
			rule.SetSourceDescription();
		}

		private static ObjectPattern CreateObjectPattern(XmlNode node)
		{
			if (node == null)
			{
				return null;
			}
			ObjectPattern objectPattern = new ObjectPattern();
			objectPattern.RequiredTags = EventTags.CreateTagListFromXml(node, "required-tags");
			objectPattern.DisallowedTags = EventTags.CreateTagListFromXml(node, "disallowed-tags");
			// Each flag defaults to false when its attribute is absent.
			objectPattern.RequiresTracked = XmlUtils.GetBoolAttribute(node, "tracked", false);
			objectPattern.StartsWithTaint = XmlUtils.GetBoolAttribute(node, "startsWithTaint", false);
			objectPattern.RequiresTaintBeforeQs = XmlUtils.GetBoolAttribute(node, "requiresTaintBeforeQs", false);
			objectPattern.UnsafeStart = GetRegex(node, "unsafeStart");
			objectPattern.GoodValueRegex = GetRegex(node, "good-value-regex");
			return objectPattern;
		}

		private static Regex GetRegex(XmlNode paramNode, string attributeName)
		{
			if (paramNode.Attributes != null)
			{
				XmlAttribute xmlAttribute = paramNode.Attributes[attributeName];
				if (xmlAttribute != null)
				{
					// Patterns are compiled and case-insensitive; an invalid pattern throws
					// ArgumentException while the rule is being loaded.
					return new Regex(xmlAttribute.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
				}
			}
			return null;
		}

		private static bool IsSystemWebHeaderInjectionRule(string methodSignature)
		{
			if (methodSignature != null)
			{
				switch (methodSignature)
				{
				case "void System.Web.HttpResponse.AddHeader(System.String,System.String)":
				case "void System.Web.HttpResponse.AppendHeader(System.String,System.String)":
				case "void System.Web.HttpHeaderCollection.Add(System.String,System.String)":
				case "void System.Web.HttpHeaderCollection.Set(System.String,System.String)":
					return true;
				}
			}
			return false;
		}

		internal XElement GetEventAsXElement()
		{
			XElement xElement = new XElement("method", string.IsNullOrEmpty(InstanceOfClassName) ? null : new XAttribute("className", InstanceOfClassName));
			_ruleDetails.AddXAttributes(xElement);
			_ruleDetails.AddXElements(xElement);
			// Optional parts set to null are omitted. The params element is written only when
			// there is at least one pattern, and then it always carries a connector attribute.
			return new XElement("event", (!PerformPreMatchSubstring) ? null : new XAttribute("performPreMatchSubstring", "true"), xElement, (ThisObject == null) ? null : ObjectPatternAsXmlElement("object", ThisObject), (ReturnObject == null) ? null : ObjectPatternAsXmlElement("return", ReturnObject), (Parameters == null || Parameters.Length == 0) ? null : new XElement("params", new XAttribute("connector", ConnectorAsString(Connector)), Parameters.Select(delegate(ObjectPattern p)
			{
				XElement paramElement = ObjectPatternAsXmlElement("param", p);
				// The index attribute is appended after the pattern's own attributes, so it comes
				// last on each param element.
				paramElement.Add(new XAttribute("index", p.ParameterIndex));
				return paramElement;
			})));
		}

		private static XElement ObjectPatternAsXmlElement(string elementName, ObjectPattern pattern)
		{
			// Tag arrays must be non-null; empty ones are omitted, and non-empty ones are
			// comma-joined. The three flags are always written, and the regexes are written
			// through their ToString, which is the pattern text.
			return new XElement(elementName, (pattern.RequiredTags.Length == 0) ? null : new XAttribute("required-tags", string.Join(",", (from t in pattern.RequiredTags
			select t).ToArray())), (pattern.DisallowedTags.Length == 0) ? null : new XAttribute("disallowed-tags", string.Join(",", (from t in pattern.DisallowedTags
			select t).ToArray())), new XAttribute("tracked", pattern.RequiresTracked), new XAttribute("startsWithTaint", pattern.StartsWithTaint), new XAttribute("requiresTaintBeforeQs", pattern.RequiresTaintBeforeQs), (pattern.UnsafeStart == null) ? null : new XAttribute("unsafeStart", pattern.UnsafeStart), (pattern.GoodValueRegex == null) ? null : new XAttribute("good-value-regex", pattern.GoodValueRegex));
		}

		private static string ConnectorAsString(PatternConnector connector)
		{
			string result;
			// Every value other than AndConnector, including the default, is written as "or".
			switch (connector)
			{
			case PatternConnector.AndConnector:
				result = "and";
				break;
			default:
				result = "or";
				break;
			}
			return result;
		}
	}
}
