/*
 * Collects what requests do during a reporting period and turns it into the inventory and protect
 * snapshots that SendApplicationActivityJob sends. Per-period data lives in concurrent
 * dictionaries used as sets, plus a request counter. ActivityPeriod_Reset clears them after each
 * report. Initialize must run before RecordRequestStart or ActivityPeriod_GetInventory, because it
 * creates StatisticsForRemoteStatuses and Assemblies. Potential security controls run on their own
 * period: new ones are staged until PotentialSecurityControlPeriod_Reset moves their signatures
 * into a known set, so later requests do not report them again. When route coverage is on, each
 * request with a route signature is queued as an observed route instead of being added to the URL
 * set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Utilities;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json;
using LanlaTra.RouteCoverage;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Every member writes into or reads from shared concurrent collections, so request threads can
    /// record at the same time as the reporting job reads.
    /// </summary>
    public class ApplicationActivityTracker : IApplicationActivityTracker
    {
        /// <summary>
        /// These trackers must be reset when the AppActivity data is reported
        /// </summary>
        private int _requestCount;
        // Share this information with SendApplicationStatusJob
        public ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; private set; }

        /// <summary>
        /// This stays null until Initialize runs, and ActivityPeriod_GetInventory dereferences it.
        /// </summary>
        public AssemblyTracker Assemblies { get; private set; }
        /// <summary>
        /// Each source gets one entry through GetProtectActivityForSource, and the map is emptied
        /// on every ActivityPeriod_Reset.
        /// </summary>
        private readonly ConcurrentDictionary<AttackerSource, AttackerActivity> _attackersActivityMap = new ConcurrentDictionary<AttackerSource, AttackerActivity>();
        /// <summary>
        /// The byte value is always 1 and is never read; only the keys matter, so each of these
        /// dictionaries acts as a concurrent set where a repeated item is stored once.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _urls = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _userAgents = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _technologies = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _wsComponents = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, byte> _ldapComponents = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Keys are kept as whole objects, and ActivityPeriod_GetInventory later turns each one
        /// into a "db" inventory component.
        /// </summary>
        private readonly ConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents = new ConcurrentDictionary<DbComponentInfoDTO, byte>();
        /// <summary>
        /// This holds signatures already moved out of the staging set, and ActivityPeriod_Reset
        /// does not clear it, so it only grows.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _potentialControls = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// This is the staging set: controls seen since the last
        /// PotentialSecurityControlPeriod_Reset whose signature was not yet in _potentialControls.
        /// </summary>
        private readonly ConcurrentDictionary<PossibleSecurityControlDTM, byte> _newPotentialControls = new ConcurrentDictionary<PossibleSecurityControlDTM, byte>();
        /// <summary>
        /// Routes are enqueued here when coverage is enabled; nothing in this class dequeues or
        /// clears the queue.
        /// </summary>
        public ConcurrentQueue<ObservedRouteDTO> ObservedRoutes { get; } = new ConcurrentQueue<ObservedRouteDTO>();

        // Key = sync event Id, Value = count
        private readonly ConcurrentDictionary<long, int> _logEnhancerActivity = new ConcurrentDictionary<long, int>();
        private readonly SensorsInitState _sensorInitState;
        private readonly IAgentLangUtil _agentLangUtil;

        /// <summary>
        /// This is set only by Initialize, so it stays false before that call.
        /// </summary>
        private bool _routeCoverageEnabled;

        /// <summary>
        /// The constructor only stores dependencies; Initialize must still be called before
        /// recording requests.
        /// </summary>
        public ApplicationActivityTracker(SensorsInitState sensorsInitState, IAgentLangUtil agentLangUtil)
        {
            _sensorInitState = sensorsInitState;
            _agentLangUtil = agentLangUtil;
        }

        /// <summary>
        /// Initializes variables owned by this class.
        /// </summary>
        public void Initialize(IConfiguration config)
        {
            // Calling Initialize again replaces this object, so anything still holding the old
            // instance stops seeing new increments.
            StatisticsForRemoteStatuses = new ApplicationActivityTotalStatistics();
            Assemblies = new AssemblyTracker(_sensorInitState.Application.PhysicalPath);
            // Route coverage needs both settings true; if either is false, URLs go to the plain
            // URL set instead.
            _routeCoverageEnabled = config.GetBoolValue("assess.enable") &&
                config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// It increments both counters: _requestCount is zeroed on ActivityPeriod_Reset, while the
        /// total in StatisticsForRemoteStatuses never is. Before Initialize, the second call throws
        /// NullReferenceException.
        /// </summary>
        public virtual void RecordRequestStart()
        {
            Interlocked.Increment(ref _requestCount);
            StatisticsForRemoteStatuses.IncrementRequestCount();
        }

        public virtual void RecordRequestEnd(RequestActivity requestActivity, string userAgent, string sessionId, List<EventSourceDTO> eventSources)
        {
            // A null activity records nothing, not even the user agent.
            if (requestActivity == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(userAgent))
            {
                // Null or empty user agents are not added to the set.
                _userAgents.GetOrAdd(userAgent, u => (byte)1);
            }
            // AddNewItemsToDict returns early on null or empty collections, so activities without
            // components are harmless.
            AddNewItemsToDict(requestActivity.GetTechnologies(), _technologies);
            AddNewItemsToDict(requestActivity.WsComponents, _wsComponents);
            AddNewItemsToDict(requestActivity.LdapComponents, _ldapComponents);
            AddNewItemsToDict(requestActivity.DbComponents, _dbComponents);

            var potControls = requestActivity.GetPotentialSecurityControls();
            if (potControls?.Count > 0)
            {
                foreach (var control in potControls)
                {
                    // A control is staged only when its signature is not yet known. For example,
                    // signature S staged in one period moves to _potentialControls on reset, so
                    // later controls with S are skipped.
                    if (!_potentialControls.ContainsKey(control.Signature))
                    {
                        _newPotentialControls.GetOrAdd(control, p => (byte)1);
                    }
                }
            }
            
            // The URL is normalized once and used by whichever branch runs below.
            var normalizedUrl = UrlUtil.NormalizeURI(requestActivity.Url);
            // With coverage on, the URL goes into ObservedRoutes and never into _urls, so the
            // inventory Urls list stays empty for those requests.
            if (_routeCoverageEnabled)
            {
                RecordRouteCoverageEvent(normalizedUrl, sessionId, requestActivity, eventSources);
            }
            else if (!string.IsNullOrEmpty(normalizedUrl))
            {
                // Only record the URL if it exists
                _urls.GetOrAdd(normalizedUrl, u => (byte)1);
            }
        }

        private void RecordRouteCoverageEvent(string normalizedUrl, string sessionId, RequestActivity requestActivity, List<EventSourceDTO> eventSources)
        {
            // A request with no observed-route signature in its supplemental data produces no
            // route, and because of the branch above, no URL entry either.
            if (!requestActivity.SupplementalData.TryGetValue(FindingProperties.ObservedRouteSignature, out string routeSignature))
            {
                return;
            }
            
            // The normalized URL is adjusted using the application's virtual path before it is
            // recorded.
            var validCoverageUri = RouteCoverageUtils.ConvertToValidCoverageUri(normalizedUrl, _sensorInitState.Application.VirtualPath);
            RecordRouteCoverageEvent(validCoverageUri, routeSignature, requestActivity.Method, sessionId, eventSources);
        }

        private void RecordRouteCoverageEvent(string validCoverageUri, string routeSignature, string method, string sessionId,
            List<EventSourceDTO> eventSources)
        {
            // The eventSources list is stored by reference, exactly as the caller passed it.
            var observedRoute = new ObservedRouteDTO()
            {
                ServerPath = _sensorInitState.Application.ServerPath,
                AppPath = _sensorInitState.Application.VirtualPath,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                SessionId = sessionId,
                Signature = routeSignature,
                Verb = method,
                Url = validCoverageUri,
                Sources = eventSources,
                AppPhysicalPath = _sensorInitState.Application.PhysicalPath
            };

            ObservedRoutes.Enqueue(observedRoute);
            #pragma warning disable CA1307 // Specify StringComparison
            // The message is passed as a lambda, so the JSON serialization runs only when the
            // logger invokes it.
            Logging.LogDebug(() => $"Coverage - ApplicationActivityTracker.RecordRouteCoverageEvent - observed route: {JsonConvert.SerializeObject(observedRoute)}");
            #pragma warning restore CA1307 // Specify StringComparison
        }

        public AttackerActivity GetProtectActivityForSource(AttackerSource source)
        {
            // The first call for a source creates an empty per-rule map, and later calls return
            // the same stored instance. Under contention, the factory may run more than once, but
            // only one result is kept.
            return _attackersActivityMap.GetOrAdd(source, value => new AttackerActivity
            {
                Source = source,
                ActivityByRule = new ConcurrentDictionary<string, ProtectionRuleActivity>()
            });
        }

        public InventoryActivity ActivityPeriod_GetInventory()
        {
            var components = new List<ApplicationInventoryComponent>();

            foreach (var component in _dbComponents.Keys)
            {
                // A DB component whose DbType does not parse into the enum is dropped silently.
                if (EnumHelpers.TryParse(component.DbType, out Common.TeamServerMessages.AppUpdate.DatabaseConnectionType dbType))
                {
                    try
                    {
                        var dbComponent = new Common.TeamServerMessages.AppUpdate.DatabaseComponent(
                            dbType,
                            component.ConnectionString);

                        // An exception from building or initializing the component is logged, and
                        // only that component is skipped; the rest of the loop continues.
                        dbComponent.Initialize();
                        var invComponent = new ApplicationInventoryComponent()
                        {
                            Type = "db",
                            Url = dbComponent.Url,
                            Vendor = dbComponent.Vendor,
                            RemoteHost = dbComponent.RemoteHost
                        };

                        components.Add(invComponent);
                    }
                    catch (Exception e)
                    {
                        #pragma warning disable CA1307 // Specify StringComparison
                        Logging.LogWarning($"Failed to prepare ConnectionString info for the inventory message. Error: {e.Message}");
                        #pragma warning restore CA1307 // Specify StringComparison
                    }
                }
            }

            foreach (var component in _wsComponents.Keys)
            {
                // For web service and LDAP entries, the recorded string itself becomes the
                // component Url.
                components.Add(new ApplicationInventoryComponent { Type = "ws", Url = component });
            }

            foreach (var component in _ldapComponents.Keys)
            {
                components.Add(new ApplicationInventoryComponent { Type = "ldap", Url = component });
            }

            var appUpdateLibraries = new List<ApplicationInventoryLibrary>();
            // Library counts appear only after Assemblies has marked at least one app update sent.
            // Until then the time is DateTime.MinValue and the list stays empty.
            if (Assemblies.TimeLastAppUpdateSent > DateTime.MinValue)
            {
                // This returns only libraries already included in an app update whose class usage
                // changed after the last send time.
                var records = Assemblies.GetRecordsWithClassCountUpdates(Assemblies.TimeLastAppUpdateSent);
                if (records.Count > 0)
                {
                    appUpdateLibraries = records;
                }
            }

            return new InventoryActivity
            {
                Browsers = new List<string>(_userAgents.Keys),
                HttpCallCount = 0, // Always 0. This has been decomissioned. Added in to maintain serialization structure.
                Libraries = appUpdateLibraries,
                QueryCount = 0, // Always 0. This has been decomissioned. Added in to maintain serialization structure.
                RequestCount = _requestCount,
                Technologies = new List<string>(_technologies.Keys),
                ArchitectureComponents = components,
                Urls = new List<string>(_urls.Keys),
            };
        }

        public ProtectActivity ActivityPeriod_GetProtect()
        {
            var protectActivity = new ProtectActivity
            {
                Attackers = new List<AttackerActivity>(_attackersActivityMap.Values),
                Sent = DateTime.Now
            };

            // Dictionary conversion for serialization runs only when at least one protect entry
            // exists.
            if (protectActivity.Attackers.Count > 0)
            {
                SerializationUtil.ConvertIDictionaryToSerializableDictionaries(protectActivity);
            }

            return protectActivity;
        }

        public ConcurrentDictionary<long, int> ActivityPeriod_GetLogEnhancers()
        {
            // This returns the live dictionary, not a copy, so a later ActivityPeriod_Reset
            // empties what the caller holds; SendApplicationActivityJob copies it first.
            return _logEnhancerActivity;
        }

        public List<PossibleSecurityControlDTM> PotentialSecurityControlPeriod_GetControls()
        {
            // The copy lets the caller iterate while requests keep staging controls.
            return new List<PossibleSecurityControlDTM>(_newPotentialControls.Keys);
        }

        /// <summary>
        /// This clears only per-period data. Staged and known potential controls, ObservedRoutes,
        /// Assemblies and StatisticsForRemoteStatuses are left untouched.
        /// </summary>
        public void ActivityPeriod_Reset()
        {
            Interlocked.Exchange(ref _requestCount, 0);
            _urls.Clear();
            _userAgents.Clear();
            _technologies.Clear();
            _wsComponents.Clear();
            _ldapComponents.Clear();
            _dbComponents.Clear();
            _attackersActivityMap.Clear();
            _logEnhancerActivity.Clear();
        }

        public void LibraryPeriod_Reset()
        {
            // Left to avoid breaking unit tests.
        }

        public void PotentialSecurityControlPeriod_Reset()
        {
            // Moving signatures into the known set before clearing is what keeps RecordRequestEnd
            // from staging the same controls again.
            foreach (var potentialSecurityControl in _newPotentialControls.Keys)
            {
                _potentialControls.GetOrAdd(potentialSecurityControl.Signature, p => (byte)1);
            }
            _newPotentialControls.Clear();
        }

        /// <summary>
        /// The helper adds each item once to a set-style dictionary, and duplicates across calls
        /// are ignored.
        /// </summary>
        private static void AddNewItemsToDict<T>(ICollection<T> items, ConcurrentDictionary<T, byte> dict)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            foreach (T item in items)
            {
                dict.GetOrAdd(item, str => (byte)1);
            }
        }
    }
}
