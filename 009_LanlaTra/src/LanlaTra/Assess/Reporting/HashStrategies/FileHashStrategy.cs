/*
 * Builds a finding's hash input from its rule id, the "path" and "locationPath" properties, and
 * the application path, appending each only when present and non-empty.
 */
using System.Text;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class FileHashStrategy : IHashStrategy
    {
        public string CreateHashData(FindingSensors finding)
        {
            var sb = new StringBuilder(128).Append(finding.RuleId);
            // Without properties, only the application path follows the rule id; parts are joined
            // with no separator, so rule "x" and path "/p" give "x/p".
            if (finding.Properties != null)
            {
                if (finding.Properties.TryGetValue("path", out var path))
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        sb.Append(path);
                    }
                }

                if (finding.Properties.TryGetValue("locationPath", out var locationPath) &&
                    !string.IsNullOrEmpty(locationPath))
                {
                    sb.Append(locationPath);
                }
            }

            if (!string.IsNullOrEmpty(finding.ApplicationPath))
            {
                sb.Append(finding.ApplicationPath);
            }

            return sb.ToString();
        }
    }
}
