namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using DalteNo.SensorsMessages;
    using DalteNo.Utilities;
    using LanlaTra.Model.Trace;

    public static class SecureCookieFlagRule
    {
        /// <summary>
        /// A ';' must come before the "secure" attribute, which may sit anywhere among the
        /// attributes, matched case-insensitively.
        /// </summary>
        private static readonly Regex _regexSecureFlag =
            new Regex(";\\s*(secure)\\s*(;|$)",
                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Rule Finding Property used to express the Original Header Name with strong typing
        /// </summary>
        private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";

        /// <summary>
        /// Evaluates whether a finding should fire by checking the set-cookie headers in a response
        /// </summary>
        /// <param name="response">current Response Message</param>
        /// <param name="setCookieHeaders">List of SetCookieHeader</param>
        /// <param name="results">current list of ResponseContent Findings</param>
        public static void CheckResponse(
            ResponseDefinition         response,
            List<SetCookieHeader>      setCookieHeaders,
            List<FindingSensors> results)
        {
            // Nothing to check without headers or session cookie headers; null is the usual "none
            // found" result.
            if (response.ResponseHeaders == null)
            {
                return;
            }

            if (setCookieHeaders == null)
            {
                return;
            }

            foreach (SetCookieHeader setCookieHeader in setCookieHeaders)
            {
                foreach (var cookie in setCookieHeader.Cookies)
                {
                    // Every session cookie in every header is evaluated, so findings can repeat
                    // per header.
                    EvaluateSecureCookieRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
                }
            }
        }

        /// <summary>
        /// Evaluates whether a finding should fire and attempts to instantiate it
        /// </summary>
        /// <param name="response">current Response Message</param>
        /// <param name="results">current list of ResponseContent Findings</param>
        /// <param name="currentHeader">current set-cookie header</param>
        /// <param name="cookieName">name of the cookie</param>
        /// <param name="cookieValue">cookie value</param>
        private static void EvaluateSecureCookieRule(
            ResponseDefinition response,
            List<FindingSensors> results,
            TelrarioHttpHeader currentHeader,
            string cookieName,
            string cookieValue)
        {
            if (!_regexSecureFlag.Match(cookieValue).Success)
            {
                // The finding carries the cookie name as a property and the full header as
                // evidence.
                FindingSensors finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);

                // Rule Specific KeyValue Pairs for this Finding Instance
                finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                finding.Evidence = currentHeader.ToString();

                results.Add(finding);
                // The log text is built lazily, only when EVENT logging is active.
                Logging.Log(
                    LoggingLevel.EVENT,
                    () =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("SensorFinding [secure-flag-missing] found for: ");
                            sb.Append(response.RequestUrl);
                            sb.Append(" on cookie:");
                            sb.Append(cookieName);
                            return sb.ToString();
                        });
            }
        }
    }
}
