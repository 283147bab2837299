/*
 * Builds the string that a finding's hash is computed from, always starting with the rule id. For
 * a request-validation-disabled finding that has a request, only the route signature or normalized
 * URI follows. Otherwise, response rules add the route signature or URI, then property data is
 * added with rule-specific handling, then the stack frames of the first and last events. Pieces
 * are appended with no separators.
 */
using System;
using System.Linq;
using System.Text;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public class LegacyStrategy : IHashStrategy
    {
        /// <summary>
        /// A framework with this value is treated like no framework when choosing between the route
        /// signature and the normalized URI.
        /// </summary>
        private const string Unknown = "Unknown";

        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            string ruleId = finding.RuleId;
            sb.Append(ruleId);

            // Request-validation-disabled findings are keyed only by rule id plus route or URI, so
            // their properties and event stacks never affect the hash.
            if (ruleId == "request-validation-disabled" && finding.Request != null)
            {
                AddPropertiesForRequestValidationTest(finding, sb);
                return sb.ToString();
            }

            AddRequestUriIfNecessary(finding, sb);
            AddPropertyDataToHash(ruleId, finding.Properties, sb);
            AddSourceAndTriggerStackFramesToHash(finding.Events, sb);

            return sb.ToString();
        }

        private static void AddPropertiesForRequestValidationTest(FindingSensors finding, StringBuilder sb)
        {
            var route = finding.Route;
            var framework = route?.Framework;

            // A route whose framework is set and is not "Unknown" contributes its signature;
            // otherwise the normalized URI is used, but only if there is a request.
            if (!string.IsNullOrEmpty(framework) && framework != Unknown)
            {
                sb.Append(finding.Route.Signature);
                return;
            }

            if (finding.Request != null)
            {
                sb.Append(finding.Request.NormalizedUri);
            }
        }

        private static void AddSourceAndTriggerStackFramesToHash(System.Collections.Generic.IReadOnlyList<AssessEvent> events, StringBuilder sb)
        {
            if (events == null)
            {
                return;
            }

            var count = events.Count;
            // Source frames come from the first event's stack and are appended one after another.
            if (count > 0 && events[0].Stack != null)
            {
                foreach (string value in events[0].Stack)
                {
                    sb.Append(value);
                }
            }

            // With a single event the first event is also the last, so returning here keeps its
            // stack from being appended twice.
            if (events.Count <= 1)
            {
                return;
            }
            if (events[events.Count - 1].Stack != null)
            {
                foreach (string value in events[events.Count - 1].Stack)
                {
                    sb.Append(value);
                }
            }
        }

        private static void AddPropertyDataToHash(string ruleId, System.Collections.Generic.Dictionary<string, string> properties, StringBuilder sb)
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
                // The "html" property must be present, since First throws when no key matches; its
                // value is then cut down to the opening form tag.
                var formTagValue = properties.First(p => p.Key == "html").Value;
                if (string.IsNullOrEmpty(formTagValue))
                {
                    return;
                }

                string input = ExtractFormTagValue(formTagValue);
                if (string.IsNullOrEmpty(input))
                {
                    return;
                }

                sb.Append(input);
                return;
            }

            // Pairs are ordered by key so the result does not depend on dictionary order; for
            // example {b=2, a=1} appends "a=1b=2".
            foreach (var pair in properties.OrderBy(x => x.Key))
            {
                sb.Append(pair.Key).Append("=").Append(pair.Value);
            }
        }

        /**
         * this is a very steamlined version of finding the form tag, but if it 
         * actually has a form tag, it will get the content of the tag and return
         * it for hash calculation.
         */
        private static string ExtractFormTagValue(string html)
        {
            if (!html.StartsWith("<form "))
            {
                return string.Empty;
            }

            // Only a tag whose first '>' sits at index 6 to 99 is used, and the '>' itself is left
            // out; for example "<form id=x>" has '>' at 10 and yields "<form id=x".
            int endIndex = html.IndexOf(">", StringComparison.Ordinal);
            if (endIndex < 100 && endIndex > 5)
            {
                return html.Substring(0, endIndex);
            }

            return string.Empty;
        }

        private static void AddRequestUriIfNecessary(FindingSensors finding, StringBuilder sb)
        {
            var req = finding.Request;
            if (req == null)
            {
                return;
            }

            // Only rules listed in FindingConstants.ResponseRuleNames get the route or URI
            // component.
            if (!FindingConstants.ResponseRuleNames.Contains(finding.RuleId))
            {
                return;
            }

            string framework = finding.Route?.Framework;
            if (!string.IsNullOrEmpty(framework) && framework != Unknown)
            {
                sb.Append(finding.Route.Signature);
                return;
            }

            sb.Append(finding.Request.NormalizedUri);
        }
    }
}
