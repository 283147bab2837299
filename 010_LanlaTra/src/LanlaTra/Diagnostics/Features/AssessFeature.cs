/*
 * Tracks assessment diagnostics: how many distinct routes (URL plus method) were observed, how
 * many distinct route signatures were discovered, and a running vulnerability total with the time
 * of the latest report. Callers report events through the Observed/Discovered methods and read the
 * totals through the Get methods, and the enable flag is read from configuration on every call.
 */
using DalteNo.Configurations;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace LanlaTra.Diagnostics.Features
{
    public class AssessFeature
    {
        #region Privates

        private readonly IConfiguration _configuration;

        // Explicitly initialized for thread safety.
        private readonly UniqueInstancesCounter<Route> _observedRoutes = new UniqueInstancesCounter<Route>();

        // Explicitly initialized for thread safety.
        private readonly UniqueInstancesCounter<string> _discoveredRoutes = new UniqueInstancesCounter<string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Vulnerabilities

        private int _observedVulnerabilities;

        private DateTimeOffset? _lastObservedVulnerability;

        #endregion

        #region Methods

        public AssessFeature(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public bool GetEnabled()
        {
            return _configuration.GetBoolValue("assess.enable");
        }

        public void RouteObserved(string normalizedUrl, string method)
        {
            // Route is a record, so two reports match only when both URL and method are equal
            // under ordinal, case-sensitive comparison: the same URL seen with GET and with POST
            // counts as two routes.
            _observedRoutes.IncrementIfUnique(new Route(normalizedUrl, method));
        }

        public void RouteDiscovered(string signature)
        {
            _discoveredRoutes.IncrementIfUnique(signature);
        }

        public int GetObservedRoutesCount()
        {
            return _observedRoutes.Count;
        }

        public int GetDiscoveredRoutesCount()
        {
            return _discoveredRoutes.Count;
        }

        public void VulnerabilityObserved(int count = 1)
        {
            // Adds count rather than one, so a batch of findings can be reported in a single call.
            Interlocked.Add(ref _observedVulnerabilities, count);
            _lastObservedVulnerability = DateTimeOffset.Now;
        }

        public int GetObservedVulnerabilityCount()
        {
            return _observedVulnerabilities;
        }

        public DateTimeOffset? GetLastObservedVulnerability()
        {
            return _lastObservedVulnerability;
        }

        #endregion

        private record Route(string NormalizedUrl, string Method);
    }
}
