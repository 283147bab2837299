/*
 * Collects one reporting period of request, inventory and protect activity in concurrent maps,
 * then builds snapshots of that state and clears most of it. RecordRequestEnd records user agents,
 * technologies and inventory components. It then sends the request either to the route reporter,
 * when Initialize enabled route coverage, or to the normalized URL set. Web service, LDAP and
 * database components arrive through separate Add calls, and database connection strings are
 * parsed once and cached. ActivityPeriod_GetInventory and ActivityPeriod_GetProtect read the
 * state. ActivityPeriod_Reset clears it but keeps the connection cache, the inventory component
 * set and the running total statistics.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Inventory.Database;
using LanlaTra.Product.Protect;
using LanlaTra.Product.SCA;
using LanlaTra.Sensors.Model;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Data;
using Telrario.TeamServer;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Model
{
    /// <summary>
    /// Book-keeps the activites associated with security event.
    /// </summary>
    public class ApplicationActivityTracker : IApplicationActivityTracker
    {
        /// <summary>
        /// Development logger.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ApplicationActivityTracker));

        private readonly IAppFrameworkVersionTracker _appFrameworkVersionTracker;
        private readonly IObservedRouteReporter _observedRouteReporter;
        
        private readonly SensorsApplicationInfo _appInfo;
        /// <summary>
        /// Per-period request count, changed only through Interlocked; ActivityPeriod_Reset sets it
        /// back to zero while StatisticsForRemoteStatuses keeps counting.
        /// </summary>
        private int _requestCount;
        private readonly IAssemblyTracker _assemblyTracker;
        private readonly IDatabaseComponentBuilder _databaseComponentBuilder;
        /// <summary>
        /// False until Initialize runs, and only Initialize sets it, so requests recorded before
        /// Initialize always take the URL path.
        /// </summary>
        private bool _routeCoverageEnabled;


        private readonly ConcurrentDictionary<AttackerSource, AttackerActivity> _attackersActivityMap
            = new ConcurrentDictionary<AttackerSource, AttackerActivity>();

        /// <summary>
        /// The string-to-byte maps act as concurrent sets: only keys matter, and GetOrAdd makes a
        /// repeated add a no-op.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _urls
            = new ConcurrentDictionary<string, byte>(); //byte -> dummy value

        private readonly ConcurrentDictionary<string, byte> _userAgents
            = new ConcurrentDictionary<string, byte>();

        private readonly ConcurrentDictionary<string, byte> _technologies
            = new ConcurrentDictionary<string, byte>();

        private readonly ConcurrentDictionary<string, byte> _wsComponents
            = new ConcurrentDictionary<string, byte>();

        private readonly ConcurrentDictionary<string, byte> _ldapComponents
            = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Maps each connection string seen to its ConnectionInfo, including failed parses, so
        /// later calls with the same string skip parsing; ActivityPeriod_Reset does not clear it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConnectionInfo> _databaseConnectionsCache
            = new ConcurrentDictionary<string, ConnectionInfo>();

        /// <summary>
        /// Holds connection string to built component only for successful parses; it is cleared
        /// each period and refilled from the cache when AddDbComponent sees that string again.
        /// </summary>
        private readonly ConcurrentDictionary<string, ApplicationInventoryComponent> _dbComponents
            = new ConcurrentDictionary<string, ApplicationInventoryComponent>();

        /// <summary>
        /// Not cleared by ActivityPeriod_Reset, so these components accumulate across periods and
        /// appear in every later inventory snapshot.
        /// </summary>
        private readonly ConcurrentDictionary<ApplicationInventoryComponent, byte> _inventoryComponents
            = new ConcurrentDictionary<ApplicationInventoryComponent, byte>();

        /// <summary>
        /// A running total that ActivityPeriod_Reset leaves untouched.
        /// </summary>
        public ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; } = new ApplicationActivityTotalStatistics();

        /// <summary>
        /// Construct.
        /// </summary>
        public ApplicationActivityTracker(
            IDatabaseComponentBuilder databaseComponentBuilder,
            IAppFrameworkVersionTracker appFrameworkVersionTracker,
            ISensorsEnvironment sensorsEnvironment,
            IObservedRouteReporter observedRouteReporter,
            IAssemblyTracker assemblyTracker)
        {
            _databaseComponentBuilder = databaseComponentBuilder;
            _appFrameworkVersionTracker = appFrameworkVersionTracker;
            _observedRouteReporter = observedRouteReporter;
            _appInfo = sensorsEnvironment.AppInfo;
            _assemblyTracker = assemblyTracker;
        }

        public void Initialize(IConfiguration config)
        {
            // Both settings must be true; for example, assess.enable true with
            // agent.route_coverage.enable false gives false, so request URLs go to _urls instead.
            _routeCoverageEnabled = config.GetBoolValue("assess.enable")
                                && config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Records the start of an HTTP request.
        /// </summary>
        public virtual void RecordRequestStart()
        {
            Interlocked.Increment(ref _requestCount);
            // Both counters rise together, but only _requestCount is reset per period.
            StatisticsForRemoteStatuses.IncrementRequestCount();
        }

        /// <summary>
        /// Records the end of an HTTP request.
        /// </summary>
        /// <param name="request">Data about the HTTP request.</param>
        /// <param name="requestActivity">Data about request-based report.</param>
        /// <param name="userAgent">The request user agent.</param>
        /// <param name="sessionId">The session ID for request.</param>
        /// <param name="eventSources">List of stack traces leading to the event.</param>
        public virtual void RecordRequestEnd(RequestData request, RequestActivity requestActivity, string userAgent, string sessionId, List<EventSourceDTO> eventSources)
        {
            // Missing request data ends the call before any set or the framework tracker is
            // touched.
            if (request is null || requestActivity is null)
            {
                return;
            }
           
            _appFrameworkVersionTracker.AddFramework(requestActivity.Framework);

            // Null or empty user agents are skipped; each distinct value is kept once.
            if (userAgent is not null && !string.IsNullOrEmpty(userAgent))
            {
                _userAgents.GetOrAdd(userAgent, _ => 1);
            }

            AddNewItemsToDict(requestActivity.Technologies, _technologies);
            AddNewItemsToDict(requestActivity.InventoryComponents, _inventoryComponents);

            // With route coverage on, the request goes only to the route reporter and its URL is
            // not added to _urls.
            if (_routeCoverageEnabled)
            {
                RecordRouteCoverageEvent(request, requestActivity, sessionId, eventSources);
                return;
            }

            if (!string.IsNullOrEmpty(request.StandardNormalizedUri))
            {
                _urls.GetOrAdd(request.StandardNormalizedUri, _ => 1);
            }
        }

        private void RecordRouteCoverageEvent(RequestData request, RequestActivity requestActivity, string sessionId, List<EventSourceDTO> eventSources)
        {
            // Requests without an observed route signature produce no coverage event at all.
            if (!requestActivity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out string signature))
            {
                return;
            }
     
            // The URL is made relative to the application's virtual path before reporting.
            string url = RouteCoverageUtils.ConvertToValidCoverageUri(request.StandardNormalizedUri, _appInfo.VirtualPath);

            // A method found in the supplemental data takes precedence over the request's own HTTP
            // method.
            if (requestActivity.TryGetSupplementalData(FindingProperties.ObservedRouteMethod, out string method))
            {
                _observedRouteReporter.RecordRouteCoverageEvent(url, signature, method, sessionId, eventSources);
            }
            else
            {
                _observedRouteReporter.RecordRouteCoverageEvent(url, signature, request.Method, sessionId, eventSources);
            }
        }

        public AttackerActivity GetProtectActivityForSource(AttackerSource source)
        {
            // Creates one activity per source with empty rule maps; callers mutate the returned
            // object. Concurrent first calls may run the factory more than once, but only one
            // instance is stored.
            return _attackersActivityMap.GetOrAdd(source, _ => new AttackerActivity
            {
                Source = source,
                ActivityByRule = new ConcurrentDictionary<string, ProtectionRuleActivity>(),
                ActivityByRuleDictionary = new()
            });
        }

        /// <summary>
        /// Returns information inventory activities that occured over the previous period.
        /// </summary>
        public InventoryActivity ActivityPeriod_GetInventory()
        {
            // Architecture components combine four sources: parsed databases, web service URLs,
            // LDAP strings and components reported by requests.
            var components = new List<ApplicationInventoryComponent>();
            foreach (ApplicationInventoryComponent dbComponent in _dbComponents.Values)
            {
                if (dbComponent != null)
                {
                    components.Add(dbComponent);
                }
            }
            foreach (string url in _wsComponents.Keys)
            {
                components.Add(GetWsComponent(url));
            }
            foreach (string url in _ldapComponents.Keys)
            {
                components.Add(new ApplicationInventoryComponent { Type = "ldap", Url = url });
            }
            foreach (ApplicationInventoryComponent inventoryComponent in _inventoryComponents.Keys)
            {
                components.Add(inventoryComponent);
            }

            List<ApplicationInventoryLibrary> libraries = new();

            // Despite its name, this is the last app update send time; libraries are reported only
            // after one was sent, and only those with class count changes since then, otherwise
            // the list is empty.
            var now = _assemblyTracker.TimeLastAppUpdateSent;
            if (now > DateTime.MinValue)
            {
                var newOrModifiedLibraries = _assemblyTracker.GetRecordsWithClassCountUpdates(now);
                if (newOrModifiedLibraries.Count > 0)
                {
                    libraries = newOrModifiedLibraries;
                }
            }

            // HttpCallCount and QueryCount are always zero; the lists are ToList copies taken at
            // this moment.
            return new InventoryActivity
            {
                Browsers = _userAgents.Keys.ToList(),
                HttpCallCount = 0,
                Libraries = libraries,
                QueryCount = 0,
                RequestCount = _requestCount,
                Technologies = _technologies.Keys.ToList(),
                ArchitectureComponents = components,
                Urls = _urls.Keys.ToList()
            };
        }

        private ApplicationInventoryComponent GetWsComponent(string normalizedUrl)
        {
            var wsComponent = new ApplicationInventoryComponent
            {
                Type = "ws",
                Url = normalizedUrl,
                RemotePort = string.Empty
            };
            
            try
            {
                if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri))
                {
                    // `with` produces a modified copy, so wsComponent is reassigned rather than
                    // mutated; any exception is swallowed and the fields set so far are returned.
                    wsComponent = wsComponent with { RemoteHost = uri.Host };
                    if (uri.Port > 0)
                    {
                        wsComponent = wsComponent with { RemotePort = uri.Port.ToString() };
                    }
                }
            }
            catch { }

            return wsComponent;
        }

        public void AddWsComponent(string normalizedUrl)
        {
            _wsComponents.GetOrAdd(normalizedUrl, _ => 1);
        }

        public bool HasWsComponent(string normalizedUrl)
        {
            return _wsComponents.ContainsKey(normalizedUrl);
        }

        public void AddLdapComponent(string ldap)
        {
            _ldapComponents.GetOrAdd(ldap, _ => 1);
        }

        public bool HasLdapComponent(string ldap)
        {
            return _ldapComponents.ContainsKey(ldap);
        }

        /// <summary>
        /// Adds <see cref="ApplicationInventoryComponent"/> information to the
        /// current <see cref="ApplicationActivity"/>.
        /// </summary>
        /// <param name="connectionInfo">
        /// <see cref="ConnectionInfo"/> object, containing information
        /// about the database query.
        /// </param>
        public void AddDbComponent(ConnectionInfo connectionInfo)
        {
            var connectionString = connectionInfo.ConnectionString;
            // A cached entry short-circuits parsing. After an earlier success, its component is
            // copied into the caller's connectionInfo and re-added to _dbComponents, which a reset
            // may have emptied. After an earlier failure, nothing is recorded.
            if (_databaseConnectionsCache.TryGetValue(connectionString, out var connection))
            {
                if (connection.ParseSuccess)
                {
                    connectionInfo.ParseSuccess = true;
                    connectionInfo.DatabaseComponent = connection.DatabaseComponent;
                    _dbComponents.GetOrAdd(connectionString, connection.DatabaseComponent);
                }
                return;
            }

            // Enum.TryParse here is case-sensitive and also accepts numeric strings.
            if (Enum.TryParse(connectionInfo.DatabaseType, out DatabaseConnectionType dbConnectionType))
            {
                if (_databaseComponentBuilder.TryBuild(dbConnectionType, connectionString, connectionInfo.Driver, out var dbComponent))
                {
                    connectionInfo.ParseSuccess = true;
                    connectionInfo.DatabaseComponent = dbComponent;
                    _dbComponents.GetOrAdd(connectionString, dbComponent);
                }
            }
            else
            {
                Logger.Debug("Unrecognized database type: " + connectionInfo.DatabaseType);
            }

            // Successes and failures alike are cached, so an unrecognized type or failed build is
            // not retried for the same connection string.
            _databaseConnectionsCache.AddOrUpdate(connectionString, connectionInfo);
        }
        
        public bool HasDbComponent(string connectionString, string dbType)
        {
            // Returns true only when the string has a built component and the cached info parsed
            // with the same database type; a string cached as one type and queried with another
            // gives false.
            if (_dbComponents.TryGetValue(connectionString, out var _))
            {
                if (_databaseConnectionsCache.TryGetValue(connectionString, out var connectionInfo))
                {
                    return connectionInfo.ParseSuccess
                           && connectionInfo.DatabaseType == dbType && connectionInfo.ConnectionString == connectionString;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns information about protect activities that occured over the
        /// previous period.
        /// </summary>
        public ProtectActivity ActivityPeriod_GetProtect()
        {
            // Sent uses local time.
            var protectActivity = new ProtectActivity
            {
                Attackers = _attackersActivityMap.Values.ToList(),
                Sent = DateTime.Now
            };
            // Conversion runs only when at least one source was recorded.
            if (protectActivity.Attackers.Count > 0)
            {
                SerializationUtil.ConvertIDictionaryToSerializableDictionaries(protectActivity);
            }
            return protectActivity;
        }

        /// <summary>
        /// Resets any metrics we track.
        /// </summary>
        public void ActivityPeriod_Reset()
        {
            // Atomic exchange keeps the reset consistent with concurrent Interlocked increments.
            Interlocked.Exchange(ref _requestCount, 0);
            _urls.Clear();
            _userAgents.Clear();
            _technologies.Clear();
            _wsComponents.Clear();
            _ldapComponents.Clear();
            _dbComponents.Clear();
            _attackersActivityMap.Clear();
        }

        /// <summary>
        /// Adds new items to a dictionary.
        /// </summary>
        /// <typeparam name="T">The type of the dictionary.</typeparam>
        /// <param name="items">The items to add.</param>
        /// <param name="dict">The dictionary.</param>
        private static void AddNewItemsToDict<T>(ICollection<T> items, ConcurrentDictionary<T, byte> dict)
        {
            // Null or empty collections are ignored; duplicates end up stored once.
            if (items is null or { Count: 0 })
            {
                return;
            }
            foreach (var item in items)
            {
                dict.GetOrAdd(item, _ => 1);
            }
        }
    }

    /// <summary>
    /// Defines total application activity statistics.
    /// </summary>
    public class ApplicationActivityTotalStatistics
    {
        /// <summary>
        /// Gets the total request count.
        /// </summary>
        public int RequestCount => _requestCount;
        /// <summary>
        /// A monotonic total, incremented atomically, with no reset path in this class.
        /// </summary>
        private int _requestCount;

        /// <summary>
        /// Increments the tracked request count.
        /// </summary>
        public void IncrementRequestCount()
        {
            Interlocked.Increment(ref this._requestCount);
        }
    }
}
