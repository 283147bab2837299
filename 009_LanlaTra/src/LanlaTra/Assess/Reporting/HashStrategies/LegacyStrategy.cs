/*
 * Builds the hash input for a finding along one of two paths chosen by rule id. For
 * "request-validation-disabled" with a request, only the route signature or normalized URI follows
 * the rule id. Every other finding gets a route or URI, then property data, then the call stacks
 * of its first and last events. Parts are concatenated with no separators, so the resulting string
 * depends on the order of these steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.TeamServerMessages;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class LegacyStrategy : IHashStrategy
    {
        public string CreateHashData(FindingSensors finding)
        {
            var sb = new StringBuilder(128).Append(finding.RuleId);
            // A request-validation-disabled finding with no request falls through to the general
            // path.
            if (finding.RuleId == "request-validation-disabled" && finding.Request != null)
            {
                AddMvcRouteData(finding, sb);
            }
            else
            {
                AddWebFormsRouteData(finding, sb);
                LegacyStrategy.AddPropertyData(finding.RuleId, finding.Properties, sb);
                LegacyStrategy.AddEvents(finding.Events, sb);
            }

            return sb.ToString();
        }

        private static void AddMvcRouteData(FindingSensors finding, StringBuilder sb)
        {
            // A missing route, or one whose framework is "Unknown", falls back to the normalized
            // URI.
            if (finding.Route == null || finding.Route.Framework == "Unknown")
            {
                sb.Append(finding.Request.NormalizedUri);
            }
            else
            {
                sb.Append(finding.Route.Signature);
            }
        }

        private static void AddEvents(List<AssessEvent> events, StringBuilder sb)
        {
            if (events == null)
            {
                return;
            }

            // Middle events are ignored: the origin's stack is appended, then the sink's stack
            // when there are two or more events, so a single event contributes its stack once.
            if (events.Count > 0)
            {
                var originEvent = events[0];
                if (originEvent.Stack != null)
                {
                    foreach (var callSignature in originEvent.Stack)
                    {
                        sb.Append(callSignature);
                    }
                }
                
                if (events.Count > 1)
                {
                    var sinkEvent = events[events.Count - 1];
                    if (sinkEvent.Stack != null)
                    {
                        foreach (var callSignature in sinkEvent.Stack)
                        {
                            sb.Append(callSignature);
                        }
                    }
                }
            }
        }

        private static void AddPropertyData(string ruleId, Dictionary<string, string> properties, StringBuilder sb)
        {
            if (properties == null)
            {
                return;
            }

            if (ruleId == "parameter-pollution")
            {
                return;
            }

            if (ruleId == "autocomplete-missing")
            {
                string html = properties.First(e => e.Key == "html").Value;
                if (!string.IsNullOrEmpty(html))
                {
                    string signature = LegacyStrategy.GetFormAction(html);
                    if (!string.IsNullOrEmpty(signature))
                    {
                        sb.Append(signature);
                    }
                }
            }
            else
            {
                // Sorting by key makes the output independent of dictionary order; properties
                // {b:2, a:1} give "a=1b=2".
                foreach (var prop in properties.OrderBy(e => e.Key))
                {
                    sb.Append(prop.Key).Append("=").Append(prop.Value);
                }
            }
        }

        private static string GetFormAction(string html)
        {
            if (html.StartsWith("<form "))
            {
                var index = html.IndexOf(">", System.StringComparison.Ordinal);
                // The tag text before the first ">" is kept only when that ">" lies before
                // position 100; for example, "<form action="/a">" has ">" at 17 and yields "<form
                // action="/a"".
                if (index > 5 && index < 100)
                {
                    return html.Substring(0, index);
                }
            }

            return string.Empty;
        }
        private static void AddWebFormsRouteData(FindingSensors finding, StringBuilder sb)
        {
            var request = finding.Request;
            if (request == null)
            {
                return;
            }

            var framework = finding.Request.Framework;
            // Only response rules on WCF or web service requests use the route signature, and only
            // when the route's framework is known; every other case appends the normalized URI.
            if (FindingConstants.RESPONSE_RULE_NAMES.Contains(finding.RuleId) && (framework == AspNetFramework.Wcf || framework == AspNetFramework.WebService))
            {
                string actionName = finding.Route?.Framework;
                if (!string.IsNullOrEmpty(actionName) && actionName != "Unknown")
                {
                    sb.Append(finding.Route.Signature);
                    return;
                }
            }

            sb.Append(finding.Request.NormalizedUri);
        }
    }
}
