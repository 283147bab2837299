/*
 * Adds a finding property naming the WebForms control that triggered a postback. Mutate runs only
 * for POST requests in an ASP.NET WebForms activity. It reads the first __EVENTTARGET value from
 * the finding's request parameters and stores the text after its last dollar sign under the
 * WebFormsPostbackControl key.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// A WebForms form submission will result in an event parameter,
    /// then we can extract the parameter and put the value into a
    /// finding property.
    /// </summary>
    public class WebFormsPostBackPropertyMutator : IVulnerabilityMutator
    {
        private const string EventTargetParameterName = "__EVENTTARGET";

        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (vulnerability.Request == null)
                return;
            if (request == null)
                return;
            if (requestActivity == null)
                return;
            if (requestActivity.Framework != AppFrameworkType.AspNetWebForms)
                return;
            // The comparison is exact and case-sensitive, so only the literal POST passes.
            if (vulnerability.Request.Method != "POST")
                return;
            var eventTargetValue = GetEventTargetValue(vulnerability.Request.Parameters);
            if (eventTargetValue == null)
                return;
            AddControlProperty(vulnerability, eventTargetValue);
        }

        private string GetEventTargetValue(Dictionary<string, List<string>> parameters)
        {
            if (!parameters.TryGetValue(EventTargetParameterName, out var eventTargetValues))
                return null;
            // When the parameter repeats, only its first value is used; an empty list counts as
            // absent.
            if (eventTargetValues.Count <= 0) return null;
            return eventTargetValues[0];
        }

        private void AddControlProperty(FindingDTM vulnerability, string eventTargetValue)
        {
            // For this parameter, LastIndexOf has more accurate behavior than IndexOf,
            // when dollar signs are nested.
            var lastIndex = eventTargetValue.LastIndexOf("$", System.StringComparison.Ordinal);
            if (lastIndex < 0)
                return;
            if (lastIndex > eventTargetValue.Length - 1)
                return;

            // Example: ctl00$MainContent$SubmitButton gives SubmitButton, while a value ending in
            // $ gives an empty string and no property is added.
            var controlFromEventTarget = eventTargetValue.Substring(lastIndex + 1);
            if (controlFromEventTarget.Length == 0)
                return;
            if (vulnerability.Properties == null)
            {
                vulnerability.Properties = new Dictionary<string, string>();
            }
            // Dictionary.Add throws if the key is already present, so the property map must not
            // already hold this key.
            vulnerability.Properties.Add(FindingProperties.WebFormsPostbackControl, controlFromEventTarget);
        }
    }
}
