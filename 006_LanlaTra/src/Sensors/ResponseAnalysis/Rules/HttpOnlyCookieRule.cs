namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using DalteNo.SensorsMessages;
    using DalteNo.Utilities;
    using LanlaTra.Model.Trace;

    public static class HttpOnlyCookieRule
    {
        /// <summary>
        /// Needs a ';' before the flag, so the flag must follow at least one attribute
        /// separator; the match is case-insensitive. Applied to the value part only, as in "abc;
        /// path=/; HttpOnly".
        /// </summary>
        private static readonly Regex _regexHttpOnlyFlag =
            new Regex(";.*(httponly)(;|$|\\s)",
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
            // No findings without response headers or session cookie headers; a null list is the
            // normal "none found" result.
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
                    // Each session cookie is checked on its own, so one header may yield several
                    // findings.
                    EvaluateHttpOnlyRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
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
        private static void EvaluateHttpOnlyRule(
            ResponseDefinition response,
            List<FindingSensors> results,
            TelrarioHttpHeader currentHeader,
            string cookieName,
            string cookieValue)
        {
            if (!_regexHttpOnlyFlag.Match(cookieValue).Success)
            {
                // One finding per cookie missing the flag; the evidence is the whole header, not
                // just the cookie.
                FindingSensors finding = ResponseAnalyzer.CreateFinding("httponly", response);

                // Rule Specific KeyValue Pairs for this Finding Instance
                finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                finding.Evidence = currentHeader.ToString();

                results.Add(finding);
                // The message is built in a delegate so no string is made unless the EVENT level
                // is logged.
                Logging.Log(
                    LoggingLevel.EVENT,
                    () =>
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("SensorFinding [httponly] found for: ");
                            sb.Append(response.RequestUrl);
                            sb.Append(" on cookie:");
                            sb.Append(cookieName);
                            return sb.ToString();
                        });
            }
        }
    }
}
