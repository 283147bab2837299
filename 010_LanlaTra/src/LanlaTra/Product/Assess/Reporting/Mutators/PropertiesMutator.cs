/*
 * Copies the request activity's supplemental key/value pairs into the finding's properties. Four
 * reserved keys, empty values and keys the finding already holds are not copied; a conflicting
 * existing value is kept and logged as a warning, while an identical one is ignored silently.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using NLog;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    public class PropertiesMutator : IVulnerabilityMutator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PropertiesMutator));

        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (request is null || requestActivity is null)
            {
                return;
            }

            CopyRequestPropertiesToVulnerability(vulnerability, requestActivity.SupplementalData);
        }

        private void CopyRequestPropertiesToVulnerability(FindingDTM vulnerability, ICollection<KeyValuePair<string, string>> requestProperties)
        {
            // Returning here with no data leaves a null Properties dictionary null.
            if ( requestProperties.Count == 0 )
            {
                return;
            }

            if ( vulnerability.Properties == null )
            {
                vulnerability.Properties = new Dictionary<string, string>();
            }

            foreach ( KeyValuePair<string, string> requestProperty in requestProperties )
            {
                string key = requestProperty.Key;

                // These keys are never copied from request data, whatever their value.
                if ( key == FindingProperties.Platform ||
                     key == FindingProperties.View ||
                     key == FindingProperties.WebServiceComponent ||
                     key == FindingProperties.DatabaseComponent )
                {
                    continue;
                }

                string value = requestProperty.Value;

                // Null or empty values are skipped with a warning that names the key and the rule.
                if ( string.IsNullOrEmpty( value ) )
                {
                    Logger.Warn(
                        "Request property with empty value '" + key + "'='" + value +
                        "' was not copied to vulnerability " + vulnerability.RuleId + ".");
                    continue;
                }

                // The first value for a key wins. Example: if the supplemental data holds
                // ("a","1") then ("a","2") and the finding lacks "a", "a" becomes "1" and the
                // second pair only produces a conflict warning.
                if ( vulnerability.Properties.ContainsKey( key ) == false )
                {
                    vulnerability.Properties.Add( key, value );
                }
                else if ( vulnerability.Properties[ key ] != value )
                {
                    Logger.Warn(
                        "Request property '" + key + "'='" + value +
                        "' was not copied to vulnerability " + vulnerability.RuleId +
                        " because key already exists with a different value in vulnerability properties. Existing value: " +
                        vulnerability.Properties[ key ] + ", New value: " + value );
                }
            }
        }
    }
}
