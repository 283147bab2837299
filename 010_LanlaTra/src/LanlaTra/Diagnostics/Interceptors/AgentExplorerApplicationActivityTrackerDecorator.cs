/*
 * Wraps another IApplicationActivityTracker and forwards every call to it unchanged, so callers
 * see the inner tracker's behavior and return values. The four recording methods for request
 * starts and for web service, LDAP and database components also report the event to the
 * AgentExplorerStatistics instance. That report sits in a finally block, so it happens whether or
 * not the inner call throws, and any exception still reaches the caller afterwards. Lookups,
 * activity-period reads and resets touch only the inner tracker.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product;
using LanlaTra.Product.Inventory.Database;

namespace LanlaTra.Diagnostics.Interceptors
{
    /// <summary>
    /// Decorates <see cref="IApplicationActivityTracker"/> so that <see cref="AgentExplorerStatistics"/> gets updated.
    /// </summary>
    public class AgentExplorerApplicationActivityTrackerDecorator : IApplicationActivityTracker
    {
        /// <summary>
        /// Receives every call made on this decorator; nothing is answered from local state.
        /// </summary>
        private readonly IApplicationActivityTracker _inner;
        /// <summary>
        /// This class only writes to the statistics and never reads them.
        /// </summary>
        private readonly AgentExplorerStatistics _statistics;

        public ApplicationActivityTotalStatistics StatisticsForRemoteStatuses =>
            _inner.StatisticsForRemoteStatuses;

        public AgentExplorerApplicationActivityTrackerDecorator(IApplicationActivityTracker inner,
            AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        public void Initialize(IConfiguration config)
        {
            _inner.Initialize(config);
        }

        public void RecordRequestStart()
        {
            // The try/finally keeps the statistics in step with attempted calls: the request is
            // counted even if the inner tracker fails, and that failure still propagates.
            try
            {
                _inner.RecordRequestStart();
            }
            finally
            {
                _statistics.RequestObserved();
            }
        }

        public void RecordRequestEnd(RequestData request, RequestActivity requestActivity, string userAgent,
            string sessionId, List<EventSourceDTO> eventSources)
        {
            // Request ends are not counted; only request starts feed the statistics.
            _inner.RecordRequestEnd(request, requestActivity, userAgent, sessionId, eventSources);
        }

        public AttackerActivity GetProtectActivityForSource(AttackerSource source)
        {
            return _inner.GetProtectActivityForSource(source);
        }

        public InventoryActivity ActivityPeriod_GetInventory()
        {
            return _inner.ActivityPeriod_GetInventory();
        }

        public ProtectActivity ActivityPeriod_GetProtect()
        {
            return _inner.ActivityPeriod_GetProtect();
        }

        public void ActivityPeriod_Reset()
        {
            _inner.ActivityPeriod_Reset();
        }

        public void AddWsComponent(string normalizedUrl)
        {
            try
            {
                _inner.AddWsComponent(normalizedUrl);
            }
            finally
            {
                _statistics.Composition.WebServiceObserved(normalizedUrl);
            }
        }

        public bool HasWsComponent(string normalizedUrl)
        {
            return _inner.HasWsComponent(normalizedUrl);
        }

        public void AddLdapComponent(string ldap)
        {
            try
            {
                _inner.AddLdapComponent(ldap);
            }
            finally
            {
                _statistics.Composition.LdapEndpointObserved(ldap);
            }
        }

        public bool HasLdapComponent(string ldap)
        {
            return _inner.HasLdapComponent(ldap);
        }

        public void AddDbComponent(ConnectionInfo connectionInfo)
        {
            try
            {
                _inner.AddDbComponent(connectionInfo);
            }
            finally
            {
                // Builds the statistics key as database type, comma, connection string, so type T
                // with connection string S becomes "T,S"; the same pair always yields the same
                // key.
                var key = connectionInfo.DatabaseType + "," + connectionInfo.ConnectionString;
                _statistics.Composition.DatabaseObserved(key);
            }
        }

        public bool HasDbComponent(string connectionString, string dbType)
        {
            return _inner.HasDbComponent(connectionString, dbType);
        }
    }
}
