/*
 * Adds one route to a finding when both the assess and route-coverage settings are on and the
 * finding, request and activity are all present. The combined flag is computed in the constructor
 * and recomputed by OnConfigChanged whenever either key changes; Dispose detaches that handler.
 * CreateRoute prefers an observed route signature from the activity's supplemental data and
 * otherwise builds one from the first stack frame outside the System and Microsoft namespaces; if
 * neither exists, nothing is added.
 */
using System;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// Adds route information to the vulnerability if <see cref="IRouteCoverageSensor"/> has observed routes that lead to the vulnerability.
    /// Otherwise a route is created from vulnerability information.
    /// </summary>
    public class RouteMutator : IVulnerabilityMutator, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly ISensorsEnvironment _sensorsEnvironment;

        /// <summary>
        /// Not readonly: the config-change handler rewrites it while Mutate reads it.
        /// </summary>
        private bool _isRouteCoverageEnabled;

        public RouteMutator(IConfiguration config, ISensorsEnvironment sensorsEnvironment)
        {
            _config = config;
            _sensorsEnvironment = sensorsEnvironment;
            // Route coverage counts as enabled only when both settings are true.
            _isRouteCoverageEnabled = _config.GetBoolValue("assess.enable")
                                   && _config.GetBoolValue("agent.route_coverage.enable");

            // The configuration holds this handler until Dispose removes it.
            config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other key are ignored; otherwise both current values are read again.
            if (!e.ChangedValueKeys.Contains("agent.route_coverage.enable") && !e.ChangedValueKeys.Contains("assess.enable"))
            {
                return;
            }

            _isRouteCoverageEnabled = _config.GetBoolValue("assess.enable")
                                   && _config.GetBoolValue("agent.route_coverage.enable");
        }

        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (!_isRouteCoverageEnabled)
            {
                return;
            }

            if (vulnerability.Request is null ||
                request is null || requestActivity is null)
            {
                return;
            }

            // The coverage URI is computed once from the normalized request URI and the
            // application's virtual path and used by whichever route kind is built.
            var coverageUri = RouteCoverageUtils.ConvertToValidCoverageUri(vulnerability.Request.StandardNormalizedUri, _sensorsEnvironment.AppInfo.VirtualPath);
            var route = CreateRoute(vulnerability, request, requestActivity, coverageUri);

            if (route != null)
            {
                // Each call appends, so mutating the same finding twice adds two routes.
                vulnerability.Routes.Add(route);
            }
        }

        private FindingRouteDTM CreateRoute(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity, string coverageUri)
        {
            var route = CreateObservedCoverageRoute(request, requestActivity, coverageUri);
            if (route is null)
            {
                route = CreateUnknownCoverageRoute(vulnerability, coverageUri);
            }
            return route;
        }

        private static FindingRouteDTM CreateObservedCoverageRoute(RequestData request, RequestActivity requestActivity, string coverageUrl)
        {
            if (requestActivity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out var routeSignature))
            {
                // Platform falls back to the literal "Unknown" only when the mapper returns null;
                // the HTTP method comes from the live request.
                var platform = AppFrameworkMapper.GetPlatformFromFramework(requestActivity.Framework) ?? "Unknown";
                return new FindingRouteDTM(routeSignature, platform, request.Method, coverageUrl);
            }

            return null;
        }

        private static FindingRouteDTM CreateUnknownCoverageRoute(FindingDTM vulnerability, string coverageUrl)
        {
            var userCodeSignature = GetUserCodeSignature(vulnerability);
            if (string.IsNullOrEmpty(userCodeSignature) || vulnerability.Request == null)
            {
                return null;
            }

            int lastOpenParenthesisIndex = userCodeSignature.LastIndexOf("(", StringComparison.Ordinal);
            int lastClosingParenthesisIndex = userCodeSignature.LastIndexOf(")", StringComparison.Ordinal);
            // Collapses the last parameter list to "()". Example: "Foo.Bar(System.String id)" has
            // "(" at 7 and ")" at the end, so it becomes "Foo.Bar()"; "Foo.Bar()" already has them
            // adjacent and is kept; with no parentheses both indexes are -1 and the check on index
            // > 0 keeps it unchanged.
            if (lastOpenParenthesisIndex != lastClosingParenthesisIndex - 1 && lastOpenParenthesisIndex > 0)
            {
                userCodeSignature = userCodeSignature.Substring(0, lastOpenParenthesisIndex) + "()";
            }

            // Routes built this way always carry the "Unknown" platform and take the method from
            // the finding's stored request.
            return new FindingRouteDTM(userCodeSignature, "Unknown", vulnerability.Request.Method, coverageUrl);
        }

        private static string GetUserCodeSignature(FindingDTM vulnerability)
        {
            // Events are scanned in order and each event's frames in stack order; the first
            // qualifying frame across all events is returned.
            foreach ( var altEvent in vulnerability.Events )
            {
                foreach ( var stack in altEvent.Stack )
                {
                    // Frames with a null signature are skipped.
                    if ( stack.Signature != null && !IsSystemFrame( stack.Signature ) )
                    {
                        return stack.Signature;
                    }
                }
            }

            return null;
        }

        private static bool IsSystemFrame(string sig)
        {
            // Ordinal prefix checks that include the dot, so a name such as "SystemX.Foo" is
            // treated as user code.
            return sig.StartsWith("System.", StringComparison.Ordinal) || sig.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        public void Dispose()
        {
            // Detaches the handler attached in the constructor so this instance stops reacting to
            // configuration changes.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
