/*
 * Yields one finding for each WWW-Authenticate header whose value starts with Basic or Digest,
 * ignoring case. Each finding carries the header name and a shortened value as evidence. Because
 * the method uses yield, no header is read until the caller enumerates the result.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    /// <summary>
    /// Check for Basic or Digest in WWW-Authenticate header
    /// </summary>
    public class InsecureAuthenticationRule : DisableAwareRule, IHeaderRule
    {
        private const string AuthHeader = "WWW-Authenticate";

        private const string AuthBasic = "Basic";

        private const string AuthDigest = "Digest";

        /// <summary>
        /// Logger for InsecureAuthenticationRule
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(InsecureAuthenticationRule));

        /// <inheritdoc />
        public string Name => "insecure-auth-protocol";

        /// <inheritdoc />
        public bool Enabled => IsEnabled;

        /// <inheritdoc />
        /// <param name="config">Telrario configurations</param>
        public InsecureAuthenticationRule(IConfiguration config)
            : base("insecure-auth-protocol", config)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Evaluate the rule
        /// </summary>
        /// <param name="response">defined response</param>
        /// <returns>Findings</returns>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            // A disabled rule, or a response with a null or empty header list, produces an empty
            // sequence.
            if (!Enabled
                || response.ResponseHeaders == null
                || response.ResponseHeaders.Count == 0)
            {
                yield break;
            }

            // Check for Basic/Digest in WWW-Authenticate header
            foreach (var header in response.ResponseHeaders)
            {
                // Only the WWW-Authenticate header
                if (!header.Name.Equals(AuthHeader, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Names are compared ignoring case, so "www-authenticate" also matches.
                    continue;
                }

                // Only blame Basic or Digest
                if (!header.Value.StartsWith(AuthBasic, System.StringComparison.OrdinalIgnoreCase) &&
                    !header.Value.StartsWith(AuthDigest, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the start of the value is checked: "basic realm=x" matches, but "Bearer
                    // realm=x, Basic" is skipped.
                    continue;
                }

                Logger.Debug(() => $"SensorFinding [{Name}] found for: {header.Value}");

                // The evidence always uses the constant header name, whatever casing the response
                // used, followed by the value passed through StringUtil.Snippet with 20.
                var sensorFinding = new FindingSensors(Name)
                {
                    Evidence = $"{AuthHeader}: {StringUtil.Snippet(header.Value, 20)}"
                };

                // Several matching headers in one response give one finding each.
                yield return sensorFinding;
            }
        }
    }
}
