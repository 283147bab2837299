/*
 * Adds an "xcontenttype-header-missing" finding unless some response header named
 * x-content-type-options has the exact value nosniff, both compared ignoring case.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class XContentHeaderMissingWatcher
    {
        // Name of the header
        const string X_CONTENT_TYPE = "x-content-type-options";

        // Name of the header's value
        const string NO_SNIFF = "nosniff";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // A response with no headers returns early and is not reported.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            bool validFlag = false;

            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];
                // The value must equal "nosniff" in full, so extra text fails the test. Later
                // headers with the same name are still checked, and any one that matches clears
                // the finding.
                if (header.Name.Equals(X_CONTENT_TYPE, StringComparison.OrdinalIgnoreCase) &&
                    header.Value.Equals(NO_SNIFF, StringComparison.OrdinalIgnoreCase))
                {
                    validFlag = true;
                    break;
                }
            }

            if (!validFlag)
            {
                Logging.Log(LoggingLevel.debug, () => $"SensorFinding [xcontenttype-header-missing] found for: {response.RequestUrl}");
                var finding = ResponseAnalyzer.CreateFinding("xcontenttype-header-missing", response);
                findings.Add(finding);
            }
        }
    }
}
