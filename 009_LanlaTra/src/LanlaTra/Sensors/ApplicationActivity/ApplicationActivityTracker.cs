/*
 * Collects activity from completed requests into concurrent sets and turns it into inventory,
 * protect and security-control reports for each period. A request start increments a counter. A
 * request end adds the user agent, technologies, web service, LDAP and database components, and
 * new potential security controls to byte-valued dictionaries used as sets. It then either records
 * the normalized URL or, when route coverage is enabled, queues an observed route instead.
 * Initialize must run before requests arrive, because it creates the statistics object and
 * assembly tracker those paths use. The ActivityPeriod_Get methods read the accumulated state and
 * ActivityPeriod_Reset clears it, while security controls move from potential to reported on their
 * own reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Protect;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json;
using DalteNo.CommonConfig;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class ApplicationActivityTracker : IApplicationActivityTracker
    {
        private readonly IDataStructureFactory _factory;
        /// <summary>
        /// Keyed by source; each value carries its own per-rule concurrent dictionary, created
        /// lazily in GetProtectActivityForSource.
        /// </summary>
        private readonly IConcurrentDictionary<AttackerSource, AttackerActivity> _attackers;

        /// <summary>
        /// Returned by reference from ActivityPeriod_GetLogEnhancers and cleared on activity reset;
        /// no method shown here writes to it.
        /// </summary>
        private readonly IConcurrentDictionary<long, int> _logEnhancers;
        /// <summary>
        /// Changed only through Interlocked, so concurrent request threads do not lose increments;
        /// it returns to zero at each activity reset.
        /// </summary>
        private int _requestCount;

        /// <summary>
        /// These dictionaries act as concurrent sets: every value written is 1 and only the keys
        /// are ever read.
        /// </summary>
        private readonly IConcurrentDictionary<string, byte> _urls;
        private readonly IConcurrentDictionary<string, byte> _browsers;
        private readonly IConcurrentDictionary<string, byte> _technologies;
        private readonly IConcurrentDictionary<string, byte> _wsComponents;
        private readonly IConcurrentDictionary<string, byte> _ldapComponents;
        private readonly IConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents;

        /// <summary>
        /// Filled by PotentialSecurityControlPeriod_Reset and never cleared here, so a control
        /// moved once is kept out of every later potential set.
        /// </summary>
        private readonly IConcurrentDictionary<PossibleSecurityControlDTM, byte> _reportedSecurityControls;
        private readonly IConcurrentDictionary<PossibleSecurityControlDTM, byte> _potentialSecurityControls;

        private readonly SensorsInitState _sensorsInitState;
        private readonly IAgentLangUtil _agentLangUtil;

        /// <summary>
        /// Read on every request end to choose between storing plain URLs and queueing observed
        /// routes.
        /// </summary>
        private bool _routeCoverageEnabled;

        public ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; private set; }

        public AssemblyTracker Assemblies { get; private set; }

        /// <summary>
        /// This class only enqueues; items leave the queue through whoever reads ObservedRoutes.
        /// </summary>
        private readonly IQueue<ObservedRouteDTO> _observedRoutes;
        public IQueue<ObservedRouteDTO> ObservedRoutes { get { return _observedRoutes; } }

        /// <summary>
        /// StatisticsForRemoteStatuses and Assemblies stay null until this runs, so
        /// RecordRequestStart and ActivityPeriod_GetInventory would throw if called first. Calling
        /// it again replaces both with fresh instances and drops all tracked assemblies.
        /// </summary>
        public void Initialize(IConfig config)
        {
            StatisticsForRemoteStatuses = new ApplicationActivityTotalStatistics();
            Assemblies = new AssemblyTracker(_factory, _sensorsInitState.Application.PhysicalPath);

            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(config);
        }

        /// <summary>
        /// Every collection comes from the injected factory, so the concrete concurrent types are
        /// its choice.
        /// </summary>
        public ApplicationActivityTracker(IDataStructureFactory fact, SensorsInitState sensorsInitState, IAgentLangUtil agentLangUtil)
        {
            _factory = fact;
            _sensorsInitState = sensorsInitState;
            _agentLangUtil = agentLangUtil;
            _attackers = _factory.BuildConcurrentDictionary<AttackerSource, AttackerActivity>();
            _logEnhancers = _factory.BuildConcurrentDictionary<long, int>();

            _urls = _factory.BuildConcurrentDictionary<string, byte>();
            _browsers = _factory.BuildConcurrentDictionary<string, byte>();
            _technologies = _factory.BuildConcurrentDictionary<string, byte>();
            _wsComponents = _factory.BuildConcurrentDictionary<string, byte>();
            _ldapComponents = _factory.BuildConcurrentDictionary<string, byte>();
            _dbComponents = _factory.BuildConcurrentDictionary<DbComponentInfoDTO, byte>();

            _potentialSecurityControls = _factory.BuildConcurrentDictionary<PossibleSecurityControlDTM, byte>();
            _reportedSecurityControls = _factory.BuildConcurrentDictionary<PossibleSecurityControlDTM, byte>();

            _observedRoutes = _factory.BuildConcurrentQueue<ObservedRouteDTO>();
        }

        public virtual void RecordRequestStart()
        {
            Interlocked.Increment(ref _requestCount);
            // Only the period counter above is reset by ActivityPeriod_Reset; this statistics
            // count keeps growing.
            StatisticsForRemoteStatuses.IncrementRequestCount();
        }

        public virtual void RecordRequestEnd(RequestActivity requestActivity, string userAgent, string sessionId, List<EventSourceDTO> eventSources)
        {
            // A null activity skips everything, including URL and route recording, although the
            // request was already counted at start.
            if (requestActivity == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(userAgent))
            {
                // GetOrAdd with a constant factory is an idempotent set insert: two requests with
                // the same user agent leave one key.
                _browsers.GetOrAdd(userAgent, new Func<string, byte>(x => 1));
            }
            AddAll(requestActivity.GetTechnologies(), _technologies);
            AddAll(requestActivity.WsComponents, _wsComponents);
            AddAll(requestActivity.LdapComponents, _ldapComponents);
            AddAll(requestActivity.DbComponents, _dbComponents);
            List<PossibleSecurityControlDTM> potentialSecurityControls = requestActivity.GetPotentialSecurityControls();
            if (potentialSecurityControls != null && potentialSecurityControls.Count > 0)
            {
                foreach (PossibleSecurityControlDTM current in potentialSecurityControls)
                {
                    // Controls already moved to the reported set in an earlier period are skipped,
                    // so only unseen ones reach the potential set.
                    if (!_reportedSecurityControls.ContainsKey(current))
                    {
                        _potentialSecurityControls.GetOrAdd(current, new Func<PossibleSecurityControlDTM, byte>(x => 1));
                    }
                }
            }
            // Normalized once and used by both the route-coverage branch and the plain URL set.
            string text = UrlUtil.NormalizeURI(requestActivity.Url);
            if (_routeCoverageEnabled)
            {
                RecordRouteCoverageEvent(text, sessionId, requestActivity, eventSources);
                // Returning here leaves the URL set empty for the whole period while route
                // coverage is on.
                return;
            }
            if (!string.IsNullOrEmpty(text))
            {
                _urls.GetOrAdd(text, new Func<string, byte>(x => 1));
            }
        }

        private void RecordRouteCoverageEvent(string url, string sessionId, RequestActivity requestActivity, List<EventSourceDTO> eventSources)
        {
            // Requests without an observed-route signature in their supplemental data produce no
            // route.
            if (!requestActivity.SupplementalData.TryGetValue(FindingProperties.ObservedRouteSignature, out string signature))
            {
                return;
            }

            // The URL is rewritten against the application's virtual path before it is queued.
            string validCoverageUri = RouteCoverageUtils.ConvertToValidCoverageUri(url, _sensorsInitState.Application.VirtualPath);
            AddObservedRoute(validCoverageUri, signature, requestActivity.Method, sessionId, eventSources);
        }

        private void AddObservedRoute(string url, string signature, string verb, string sessionId, List<EventSourceDTO> sources)
        {
            var observedRoute = new ObservedRouteDTO
            {
                ServerPath = _sensorsInitState.Application.ServerPath,
                AppPath = _sensorsInitState.Application.VirtualPath,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                SessionId = sessionId,
                Signature = signature,
                Verb = verb,
                Url = url,
                Sources = sources,
                AppPhysicalPath = _sensorsInitState.Application.PhysicalPath
            };
            ObservedRoutes.Enqueue(observedRoute);
            Logging.LogDebug(() => "Coverage - ApplicationActivityTracker.RecordRouteCoverageEvent - observed route: " + JsonConvert.SerializeObject(observedRoute));
        }

        public AttackerActivity GetProtectActivityForSource(AttackerSource source)
        {
            // Returns the existing activity for the source or creates one with an empty per-rule
            // dictionary, so callers update the same object across requests within a period.
            return _attackers.GetOrAdd(source, new Func<AttackerSource, AttackerActivity>( (AttackerSource x) =>
            {
                AttackerActivity attackerActivity = new AttackerActivity();
                attackerActivity.Source = source;
                attackerActivity.ActivityByRule = this._factory.BuildConcurrentDictionary<string, ProtectionRuleActivity>();
                return attackerActivity;
            }));
        }

        public InventoryActivity ActivityPeriod_GetInventory()
        {
            List<ApplicationInventoryComponent> list = new List<ApplicationInventoryComponent>();
            // Add Databases
            foreach (DbComponentInfoDTO current in _dbComponents.Keys)
            {
                // Entries whose DbType string does not parse to DatabaseConnectionType are dropped
                // without a report.
                if (EnumHelpers.TryParse(current.DbType, out DatabaseConnectionType result))
                {
                    // Constructing and initializing happen inside the try, so a failing entry is
                    // left out while the remaining components are still reported.
                    try
                    {
                        var databaseComponent = new DatabaseComponent(result, current.ConnectionString);
                        databaseComponent.Initialize();

                        var applicationInventoryComponent = new ApplicationInventoryComponent
                        {
                            Type = "db",
                            Url = databaseComponent.Url,
                            Vendor = databaseComponent.Vendor,
                            RemoteHost = databaseComponent.RemoteHost
                        };

                        list.Add(applicationInventoryComponent);
                    }
                    catch (Exception)
                    {
                        // Catch empty or invalid db keysets.
                    }
                }
            }
            foreach (string current2 in _wsComponents.Keys)
            {
                list.Add(new ApplicationInventoryComponent
                {
                    Type = "ws",
                    Url = current2
                });
            }
            foreach (string current3 in _ldapComponents.Keys)
            {
                list.Add(new ApplicationInventoryComponent
                {
                    Type = "ldap",
                    Url = current3
                });
            }
            List<ApplicationInventoryLibrary> list2 = new List<ApplicationInventoryLibrary>();
            DateTime timeLastAppUpdateSent = Assemblies.TimeLastAppUpdateSent;
            // Libraries appear only once an app update has been sent. For example, with the last
            // send at 10:00, an assembly whose class count changed at 10:05 is listed and one
            // unchanged since 09:50 is not.
            if (timeLastAppUpdateSent > DateTime.MinValue)
            {
                List<ApplicationInventoryLibrary> recordsWithClassCountUpdates = Assemblies.GetRecordsWithClassCountUpdates(timeLastAppUpdateSent);
                if (recordsWithClassCountUpdates.Count > 0)
                {
                    list2 = recordsWithClassCountUpdates;
                }
            }
            // HttpCallCount and QueryCount are fixed at 0; the sets are copied to lists at this
            // moment, so later requests do not alter the returned object.
            return new InventoryActivity
            {
                Browsers = _browsers.Keys.ToList<string>(),
                HttpCallCount = 0,
                Libraries = list2,
                QueryCount = 0,
                RequestCount = _requestCount,
                Technologies = _technologies.Keys.ToList<string>(),
                ArchitectureComponents = list,
                Urls = _urls.Keys.ToList<string>()
            };
        }

        public ProtectActivity ActivityPeriod_GetProtect()
        {
            ProtectActivity protectActivity = new ProtectActivity();
            protectActivity.Attackers = _attackers.Values.ToList();
            // Local time, taken from DateTime.Now.
            protectActivity.Sent = DateTime.Now;
            if (protectActivity.Attackers.Count > 0)
            {
                // The conversion of dictionary members to serializable form runs only when at
                // least one source is present.
                SerializationUtil.ConvertIDictionaryToSerializableDictionaries(protectActivity);
            }
            return protectActivity;
        }

        /// <summary>
        /// Hands out the live dictionary, not a copy; ActivityPeriod_Reset empties it, so callers
        /// must read it before the reset.
        /// </summary>
        public IConcurrentDictionary<long, int> ActivityPeriod_GetLogEnhancers()
        {
            return _logEnhancers;
        }

        public List<PossibleSecurityControlDTM> PotentialSecurityControlPeriod_GetControls()
        {
            return _potentialSecurityControls.Keys.ToList();
        }

        /// <summary>
        /// The potential and reported security controls, the observed-route queue and the assembly
        /// tracker are left untouched.
        /// </summary>
        public void ActivityPeriod_Reset()
        {
            Interlocked.Exchange(ref _requestCount, 0);

            _urls.Clear();
            _browsers.Clear();
            _technologies.Clear();
            _wsComponents.Clear();
            _ldapComponents.Clear();
            _dbComponents.Clear();

            _attackers.Clear();
            _logEnhancers.Clear();
        }

        public void LibraryPeriod_Reset()
        {
        }

        /// <summary>
        /// Copies every potential control into the reported set before clearing; reversing the
        /// order would lose them instead of remembering them.
        /// PotentialSecurityControlPeriod_GetControls has to read the set before this runs.
        /// </summary>
        public void PotentialSecurityControlPeriod_Reset()
        {
            foreach (PossibleSecurityControlDTM current in _potentialSecurityControls.Keys)
            {
                _reportedSecurityControls.GetOrAdd(current, new Func<PossibleSecurityControlDTM, byte>(x => 1));
            }
            _potentialSecurityControls.Clear();
        }

        /// <summary>
        /// Saves the items of the collection to the dictionary given. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="target"></param>
        private static void AddAll<T>(ICollection<T> items, IConcurrentDictionary<T, byte> target)
        {
            // A null or empty collection adds nothing; duplicates collapse to one key.
            if (items != null && items.Count != 0)
            {
                foreach (T current in items)
                {
                    target.GetOrAdd(current, new Func<T, byte>(item => 1));
                }
            }
        }
    }
}
