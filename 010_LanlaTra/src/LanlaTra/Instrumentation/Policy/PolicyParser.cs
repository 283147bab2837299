/*
 * Builds a rule collection from a policy XML string. The text is read through
 * XmlUtils.CreateSafeXmlReader into an XmlDocument, and each optional section under the root
 * "policy" element is passed to its own builder. Every builder appends to the same
 * SigRulesPolicy.SigRules list, so rules appear in section order: tag-lists, sources, propagators,
 * components, skip-via-scope, rules, callbacks. Control, source, propagator and trigger builders
 * catch and log a failure per node and go on with the next node. Component, skip-via-scope and
 * callback builders do not, so an exception there ends the whole parse.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using DalteNo.Logs;
using NLog;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Tech;
using DalteNo.Utilities;
using System.Resources;
using System.Reflection;
// ReSharper disable PossibleInvalidCastExceptionInForeachLoop
// (XmlNodeList reports type casting issue from IEnumerator, but XmlNodeList always returns XmlNodes)


namespace LanlaTra.Instrumentation.Policy
{
	/// <summary>
	/// Function takes an XML string representing a Policy file
	/// and returns a standalone policy collection
	/// </summary>
	public class PolicyParser : IPolicyParser
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(MethodBase.GetCurrentMethod().DeclaringType?.Name);
		/// <summary>
		/// Instance entry point for IPolicyParser callers; it holds no state and delegates to the
		/// static builder.
		/// </summary>
		public SigRulesPolicy Parse(String policyXml)
		{
			return CreateSigRulesFromPolicy(policyXml);
		}

		public static SigRulesPolicy CreateSigRulesFromPolicy(string policyXml)
		{

			var policyCollection = new SigRulesPolicy();

			using (var reader = XmlUtils.CreateSafeXmlReader(policyXml))
			{
				var doc = new XmlDocument();
				doc.Load(reader);
				// The XPath "policy" is relative to the document node, so it matches only a root
				// element with that name.
				var policyNode = doc.SelectSingleNode("policy");


				var controlsNode = policyNode.SelectSingleNode("tag-lists");
				if (controlsNode != null)
				{
					CreateControlRules(controlsNode, policyCollection);
				}

				var sourcesNode = policyNode.SelectSingleNode("sources");
				if (sourcesNode != null)
				{
					CreateSourceRules(sourcesNode, policyCollection);
				}

				var propagatorsNode = policyNode.SelectSingleNode("propagators");
				if (propagatorsNode != null)
				{
					CreatePropagatorRules(propagatorsNode, policyCollection);
				}

				var componentsNode = policyNode.SelectSingleNode("components");
				if (componentsNode != null)
				{
					CreateComponentRules(componentsNode, policyCollection);
				}

				var skipViaScopeNode = policyNode.SelectSingleNode("skip-via-scope");
				if (skipViaScopeNode != null)
				{
					CreateSkipViaScopeRules(skipViaScopeNode, policyCollection);
				}

				var rulesNode = policyNode.SelectSingleNode("rules");
				if (rulesNode != null)
				{
					CreateTriggerRules(rulesNode, policyCollection);
				}

				var callbackNode = policyNode.SelectSingleNode("callbacks");

				if (callbackNode != null)
				{
					CreateCallbackMethods(callbackNode, policyCollection);
				}

				return policyCollection;
			}

		}

		private static void CreateControlRules(XmlNode controlsNode, SigRulesPolicy rulesPolicy)
		{
			// One tag-list element can yield several rules. Rules that fail IsValid are logged and
			// skipped. An exception logs the tag-list's XML and moves on to the next tag-list;
			// rules already added from that tag-list stay in the list.
			foreach (XmlNode controlNode in controlsNode.SelectNodes("tag-list"))
			{
				try
				{
					foreach (var rule in ControlRule.CreateFromXml(controlNode))
					{
						if (rule.IsValid())
						{
							rulesPolicy.SigRules.Add(rule);
							// Skips the warning below, which is reached only for invalid rules.
							continue;
						}
						Logger.Warn("Invalid control rule specified by policy for sig:{0}. Rule was not added.", rule.MethodSignature);
					}

				}
				catch (Exception e)
				{
					var msg = "Error creating control rules. XML: " + controlNode.OuterXml;
					Logger.Error(e, msg);
				}
			}
		}

		private static void CreateSourceRules(XmlNode sourcesNode, SigRulesPolicy rulesPolicy)
		{
			// Each method element becomes one SourceRule, with no validity check. A node that
			// throws is logged with its XML and skipped.
			foreach (XmlNode methodNode in sourcesNode.SelectNodes("method"))
			{
				try
				{
					SourceRule rule = SourceRule.CreateFromXml(methodNode);
					rulesPolicy.SigRules.Add(rule);
				}
				catch (Exception e)
				{
					var msg = string.Format("Error creating source rule. Error:{0} XML:{1}", 0, methodNode.OuterXml);
					Logger.Error(e, msg);
				}
			}

		}

		private static void CreateSkipViaScopeRules(XmlNode skipViaScopeNode, SigRulesPolicy rulesPolicy)
		{
			// There is no try/catch here, so one malformed method element throws out of
			// CreateSigRulesFromPolicy.
			foreach (XmlNode methodNode in skipViaScopeNode.SelectNodes("method"))
			{
				SkipViaScopeRule rule = SkipViaScopeRule.CreateFromXml(methodNode);
				rulesPolicy.SigRules.Add(rule);
			}
		}

		private static void CreateComponentRules(XmlNode componentsNode, SigRulesPolicy rulesPolicy)
		{
			// Database, LDAP and web-service methods are read from their own subsections, in that
			// order, and none is validated or guarded.
			foreach (XmlNode methodNode in componentsNode.SelectNodes("database/method"))
			{
				ComponentDatabaseRule rule = ComponentDatabaseRule.CreateFromXml(methodNode);
				rulesPolicy.SigRules.Add(rule);
			}

			foreach (XmlNode methodNode in componentsNode.SelectNodes("ldap/method"))
			{
				Rule rule = ComponentLdapRule.CreateFromXml(methodNode);
				rulesPolicy.SigRules.Add(rule);
			}

			foreach (XmlNode methodNode in componentsNode.SelectNodes("ws/method"))
			{
				Rule rule = ComponentWsRule.CreateFromXml(methodNode);
				rulesPolicy.SigRules.Add(rule);
			}
		}

		private static void CreatePropagatorRules(XmlNode propagators, SigRulesPolicy rulesPolicy)
		{
			// This works like CreateControlRules but with one rule per method element. The warning
			// for an invalid rule also records the full element.
			foreach (XmlNode methodNode in propagators.SelectNodes("method"))
			{
				try
				{
					var rule = PropagatorRule.CreateFromXml(methodNode);
					if (rule.IsValid())
					{
						rulesPolicy.SigRules.Add(rule);
					}
					else
					{
						Logger.Warn("Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}", rule.MethodSignature, methodNode.OuterXml);
					}
				}
				catch (Exception e)
				{
					var msg = "Error creating propagator rule. XML:" + methodNode.OuterXml;
					Logger.Error(e, msg);
				}
			}
		}


		private static void CreateCallbackMethods(XmlNode callbacksNode, SigRulesPolicy rulesPolicy)
		{
			var callbackMethodsNode = callbacksNode.SelectSingleNode("callback-methods");
			// If there is no callback-methods element, methodNodes is null and nothing is added.
			var methodNodes = callbackMethodsNode?.SelectNodes("method");

			if (methodNodes == null)
			{
				return;
			}

			foreach (XmlNode methodNode in methodNodes)
			{
				// Method elements without a signature attribute are skipped silently.
				string signature = methodNode.Attributes?["signature"]?.Value;
				if (signature != null)
				{
					CallbackMethodRule rule = CallbackMethodRule.CreateFromXml(methodNode);
					rulesPolicy.SigRules.Add(rule);
				}
			}
		}

		private static void CreateTriggerRules(XmlNode triggers, SigRulesPolicy rulesPolicy)
		{
			foreach (XmlNode ruleHead in triggers.SelectNodes("rule"))
			{
				// This is read outside the try, so a rule element without an id attribute throws
				// out of the whole parse.
				string catalogId = ruleHead.Attributes["id"].Value;
				XmlNode pattern = ruleHead.SelectSingleNode("pattern");
				if (pattern == null)
				{
					// A rule with no pattern element adds nothing.
					continue;
				}

				// One deny list is parsed per rule element and shared by every TriggerRule built
				// from its events. When the rule has no stack-blacklist element, this is the
				// shared empty instance.
				StackDenylist stackDenyList = StackDenylist.CreateFromXml(ruleHead);
				foreach (XmlNode eventNode in pattern.SelectNodes("event"))
				{
					try
					{
						// Each event element becomes its own TriggerRule under the same catalog
						// id. If one event fails, the others are still added.
						var rule = TriggerRule.CreateFromXml(catalogId, stackDenyList, eventNode);
						rulesPolicy.SigRules.Add(rule);
					}
					catch (Exception e)
					{
						var msg = "Error creating trigger rule. XML:" + eventNode.OuterXml;
						Logger.Error(e, msg);
					}
				}
			}
		}
	}
}
