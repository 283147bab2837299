/*
 * Builds the identity string for a file-based finding from its rule id, followed by the path,
 * locationPath and aspx properties, each only when present and non-empty. No request data is
 * included, so the result does not depend on the request.
 */
using System.Text;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public class FileHashStrategy : IHashStrategy
    {
        /// <inheritdoc />
        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);

            // A null property map leaves just the rule id.
            if (finding.Properties != null)
            {
                if (finding.Properties.TryGetValue("path", out var path) && !string.IsNullOrEmpty(path))
                    sb.Append(path);
                if (finding.Properties.TryGetValue("locationPath", out var locationPath) && !string.IsNullOrEmpty(locationPath))
                    sb.Append(locationPath);
                if (finding.Properties.TryGetValue("aspx", out var aspx) && !string.IsNullOrEmpty(aspx))
                    sb.Append(aspx);
            }

            return sb.ToString();
        }
    }
}
