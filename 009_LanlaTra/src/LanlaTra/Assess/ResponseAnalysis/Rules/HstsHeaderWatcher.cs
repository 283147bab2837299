/*
 * Reports an HTTPS response whose Strict-Transport-Security header is missing, has no max-age, has
 * a max-age of "0", or has a max-age with no "=". Only the first header with that name is parsed.
 * The text after the "=" that follows "max-age", up to the next ";" or the end, goes to
 * ShouldFireHstsFinding together with a found flag, and a true result suppresses the finding.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;

    public static class HstsHeaderWatcher
    {
        #region Fields
        private const string HstsHeaderName = "strict-transport-security";
        private const string StaticString = "max-age";
        #endregion
        
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // do not fire on HTTP connections.
            if (!response.IsSecureConnection)
            {
                return;
            }

            bool foundHstsHeader = false;
            // Stays empty unless max-age is found, so a missing header or one without max-age
            // yields a finding with empty data.
            string maxAgeValue = "";
            
            // search for HSTS header
            for (var index = 0; index < response.ResponseHeaders.Count; index++)
            {
                TelrarioHttpHeader header = response.ResponseHeaders[index];
                if (!header.Name.Equals(HstsHeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = header.Value.ToLower();
                int indexOf = value.IndexOf(StaticString, StringComparison.Ordinal);

                if (indexOf != -1)
                {
                    foundHstsHeader = true;
                    int i = value.IndexOf("=", indexOf, StringComparison.Ordinal);
                    if (i != -1)
                    {
                        int j = value.IndexOf(";", i, StringComparison.Ordinal);
                        if (j != -1)
                        {
                            // Turns the ";" position into a length: for "max-age=31536000;
                            // includesubdomains", "=" is at 7 and ";" at 16, so j becomes 8 and
                            // Substring(8, 8) yields "31536000".
                            j = j - i - 1;
                            maxAgeValue = value.Substring(i+1, j);
                        }
                        else
                        {
                            maxAgeValue = value.Substring(i+1);
                        }
                    }
                    else
                    {
                        maxAgeValue = "-1";
                    }
                }
                
                // Breaks after the first header with the HSTS name whether or not it held max-age,
                // so later duplicates are never examined.
                break;
            }

            if (ShouldFireHstsFinding(foundHstsHeader, maxAgeValue))
            {
                return;
            }

            Logging.LogDebug(() => "SensorFinding [hsts-header-missing] found for: " + response.RequestUrl);
            FindingSensors finding = ResponseAnalyzer.CreateFinding("hsts-header-missing", response);
            finding.Properties.Add("data", maxAgeValue);
            findings.Add(finding);
        }

        /// <summary>
        /// The value is compared untrimmed, so only the exact strings "-1" and "0", not " 0", lead
        /// to a finding.
        /// </summary>
        private static bool ShouldFireHstsFinding(bool foundHstsHeader, string maxAgeValue)
        {
            return (foundHstsHeader && maxAgeValue != "-1" && maxAgeValue != "0");
        }
    }
}
