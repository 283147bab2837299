using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using LanlaTra.Sensors.StaticAnalysis;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppUpdate;
using System.Linq;
using System.Threading;
using DalteNo.Utilities.Timers;
using LanlaTra.Model;
using LanlaTra.Sensors;
using Newtonsoft.Json;
using LanlaTra.RouteCoverage;

namespace LanlaTra.Sensors.ApplicationActivity
{
    // The class owns main entity to mantain application activity dictionaries, data structures and items and
    // provides appropriate methods to manipulate application activity. The class records:
    //
    // 1. Request activity count
    // 2. Urls that can be invoked (include query string), dictates how many unique URLs to record in the inventory activity
    // 3. UserAgents
    //
    // Each activity is registered during the request execution and grouped by activity type.
    // Activities are sent at a configured interval.
    //
    // This class tracks activities needed for sending at the end of particular "activity period".
    public class ApplicationActivityTracker
    {
        // Exact implementation of this concurrent dictionary will be provided via DI.
        private readonly IDataStructureFactory _dsFactory;

        /// <summary>
        /// Attacker activity is created on demand per source and cleared at each activity period
        /// reset.
        /// </summary>
        private readonly IConcurrentDictionary<AttackerSource, AttackerActivity> _attackersActivityMap;

        private readonly IConcurrentDictionary<long, int> _logEnhancerActivity;

        private int _requestCount = 0;

        /// <summary>
        /// Caps distinct route signatures per period; once reached, new observations for existing
        /// routes are also dropped.
        /// </summary>
        const int MAX_ROUTES_PER_PERIOD = 500; //total number of routes that will be sent to TS per inventory activity period

        // GENERAL INVENTORY DATA
        private readonly IConcurrentDictionary<string, byte> _urls;

        private readonly IConcurrentDictionary<string, byte> _userAgents;

        private readonly IConcurrentDictionary<string, byte> _technologies;

        private IConcurrentDictionary<string, byte> _wsComponents;

        private readonly IConcurrentDictionary<string, byte> _ldapComponents;

        private IConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents;

        private IConcurrentDictionary<PossibleSecurityControlDTM, byte> _potentialControls;

        private IConcurrentDictionary<PossibleSecurityControlDTM, byte> _newPotentialControls;

        private IConcurrentDictionary<string, RouteBasedCoverageDTM> _inventoryCoverageRoutes;

        private static ApplicationActivityTracker _instance;

        public static ApplicationActivityTracker Instance => _instance;

        SensorsInitState _sensorInitState;

        public ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; private set; }

        public AssemblyTracker Assemblies { get; private set; }

        bool _routeCoverageEnabled = false;

        /// <summary>
        /// Must run before any request is recorded: RecordRequestStart uses
        /// StatisticsForRemoteStatuses and reporting uses Assemblies, both null until then.
        /// </summary>
        public void Initialize(IConfig config)
        {
            // The last initialized tracker becomes the process-wide instance.
            _instance = this;

            this.StatisticsForRemoteStatuses = new ApplicationActivityTotalStatistics();
            this.Assemblies = new AssemblyTracker(_dsFactory, _sensorInitState.Application.PhysicalPath);
            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(config);
        }

        public ApplicationActivityTracker(IDataStructureFactory fact, SensorsInitState sensorsInitState)
        {
            _dsFactory = fact;
            _attackersActivityMap = _dsFactory.BuildConcurrentDictionary<AttackerSource, AttackerActivity>();
            _logEnhancerActivity = _dsFactory.BuildConcurrentDictionary<long, int>();
            _urls = _dsFactory.BuildConcurrentDictionary<string, byte>();
            _userAgents = _dsFactory.BuildConcurrentDictionary<string, byte>();
            _technologies = _dsFactory.BuildConcurrentDictionary<string, byte>();
            _wsComponents = _dsFactory.BuildConcurrentDictionary<string, byte>();
            _ldapComponents = _dsFactory.BuildConcurrentDictionary<string, byte>();
            _dbComponents = _dsFactory.BuildConcurrentDictionary<DbComponentInfoDTO, byte>();
            _newPotentialControls = _dsFactory.BuildConcurrentDictionary<PossibleSecurityControlDTM, byte>();
            _potentialControls = _dsFactory.BuildConcurrentDictionary<PossibleSecurityControlDTM, byte>();
            _inventoryCoverageRoutes = _dsFactory.BuildConcurrentDictionary<string, RouteBasedCoverageDTM>();
            _sensorInitState = sensorsInitState;
        }

        public virtual void RecordRequestStart()
        {
            Interlocked.Increment(ref _requestCount);
            StatisticsForRemoteStatuses.IncrementRequestCount();
        }

        /// <summary>
        /// Record an activity item and increment counters.
        /// </summary>
        public virtual void RecordRequestEnd(
            RequestActivity requestActivity, string userAgent)
        {
            // Update the collection of distinct user agents.
            if (!string.IsNullOrEmpty(userAgent))
            {
                _userAgents.GetOrAdd(userAgent, u => 1);
            }

            AddNewItemsToDict(requestActivity.GetTechnologies(), _technologies);
            AddNewItemsToDict(requestActivity.WsComponents, _wsComponents);
            AddNewItemsToDict(requestActivity.LdapComponents, _ldapComponents);
            AddNewItemsToDict(requestActivity.DbComponents, _dbComponents);

            List<PossibleSecurityControlDTM> potentialControlsTestedCurrent = requestActivity.GetPotentialSecurityControls();

            if (potentialControlsTestedCurrent?.Count > 0)
            {
                // foreach new potential control
                foreach (PossibleSecurityControlDTM control in potentialControlsTestedCurrent)
                {
                    // A control goes into the new set only if not already reported; the new set
                    // itself dedups within the period.
                    if (!_potentialControls.ContainsKey(control))
                    {
                        _newPotentialControls.GetOrAdd(control, p => 1);
                    }
                }
            }

            string normalizedUri = UrlUtil.NormalizeURI(requestActivity.Url);

            // With route coverage on, URLs are recorded as routes and the plain URL set stays
            // empty.
            if (_routeCoverageEnabled)
            {
                RecordRouteCoverageEvent(normalizedUri, requestActivity);
            }
            else if (!string.IsNullOrEmpty(normalizedUri))
            {
                _urls.GetOrAdd(normalizedUri, u => 1);
            }
        }

        private void RecordRouteCoverageEvent(string normalizedUrl, RequestActivity requestActivity)
        {
            if (!requestActivity.SupplementalData.TryGetValue(Sensors.Model.FindingProperties.Platform, out string framework))
            {
                framework = "Unknown";
            }

            if (!requestActivity.SupplementalData.TryGetValue(Sensors.Model.FindingProperties.ObservedRouteSignature, out string routeSignature))
            {
                // Requests without an observed signature all share this one route entry.
                routeSignature = "###UNKNOWN###";
            }

            RecordRouteCoverageEvent(normalizedUrl, framework, routeSignature, requestActivity.Method);            
        }

        private void RecordRouteCoverageEvent(
            string normalizedUrl,
            string framework,
            string routeSignature,
            string method)
        {
            // Count check and GetOrAdd are separate, so concurrent requests can push the total
            // slightly past the cap.
            if (_inventoryCoverageRoutes.Count >= MAX_ROUTES_PER_PERIOD)
            {
                return; //Inventory is full for this period. We don't expect an app to have more than 500 routes,
                        // but will need to tweak limit there is a more efficient/structured way to prevent too many
                        // routes from being sent to TS.
            }

            string validCoverageUri = RouteCoverageUtils.ConvertToValidCoverageUri(normalizedUrl,_sensorInitState.Application.VirtualPath);

            RouteBasedCoverageDTM coverageData = _inventoryCoverageRoutes.GetOrAdd(
                            routeSignature,
                            k => new RouteBasedCoverageDTM(routeSignature, framework, method, validCoverageUri));

            // The observation is added on every request, including the one that created the entry.
            coverageData.AddObservation(method, validCoverageUri, isInventory: true);

            Logging.Log(LoggingLevel.Trace , () => "Coverage - ApplicationActivityTracker.RecordRouteCoverageEvent - observed route: " + JsonConvert.SerializeObject(coverageData));
        }

        public AttackerActivity GetProtectActivityForSource(AttackerSource source)
        {
            // GetOrAdd may run the factory more than once under contention; only one value is
            // kept.
            return _attackersActivityMap.GetOrAdd(source, value => new AttackerActivity
            {
                Source = source,
                ActivityByRule = _dsFactory.BuildConcurrentDictionary<string, ProtectionRuleActivity>()
            });
        }

        public InventoryActivity ActivityPeriod_GetInventory()
        {
            List<ApplicationInventoryComponent> inventoryComponents = new List<ApplicationInventoryComponent>();
            foreach (var dbComp in _dbComponents.Keys)
            {
                DatabaseConnectionType dbType;
                // Entries whose DbType does not parse into DatabaseConnectionType are left out of
                // the inventory.
                if (EnumHelpers.TryParse(dbComp.DbType, out dbType))
                {
                    try
                    {
                        var normalizedDbInfo = new DatabaseComponent(dbType, dbComp.ConnectionString);
                        normalizedDbInfo.Initialize();
                        var inventoryRecord = new ApplicationInventoryComponent()
                        {
                            Type = "db",
                            Url = normalizedDbInfo.Url,
                            Vendor = normalizedDbInfo.Vendor,
                            RemoteHost = normalizedDbInfo.RemoteHost,
                        };
                        inventoryComponents.Add(inventoryRecord);
                    }
                    catch (System.Exception)
                    {
                        //not sure what a good plan here is, but I don't want to fill up the 
                        //log with errors for something that's not critical
                    }
                }
            }
            foreach (var wsConn in _wsComponents.Keys)
            {
                inventoryComponents.Add(new ApplicationInventoryComponent()
                {
                    Type = "ws",
                    Url = wsConn,
                });
            }
            foreach (var ldapConn in _ldapComponents.Keys)
            {
                inventoryComponents.Add(new ApplicationInventoryComponent()
                {
                    Type = "ldap",
                    Url = ldapConn,
                });
            }


            List<ApplicationInventoryLibrary> inventoryLibraryList = new List<ApplicationInventoryLibrary>();
            var lastAppUpdateSentTime = Assemblies.TimeLastAppUpdateSent;

            // MinValue means no app update has gone out yet, so no library counts are reported.
            if (lastAppUpdateSentTime > DateTime.MinValue)
            {
                //Asmnt records already sent--we ONLY send inventory updates for asmnts we've already sent to TS
                var libraryList = Assemblies.GetRecordsWithClassCountUpdates(lastAppUpdateSentTime);
                if (libraryList.Count > 0)
                {
                    inventoryLibraryList = libraryList;
                }
            }

            // Reads the live collections without locking; items added during the read may or may
            // not appear.
            return new InventoryActivity
            {
                Browsers = _userAgents.Keys.ToList(),
                HttpCallCount = 0,
                Libraries = inventoryLibraryList,
                QueryCount = 0,
                RequestCount = _requestCount,
                Technologies = _technologies.Keys.ToList(),
                ArchitectureComponents = inventoryComponents,
                Urls = _urls.Keys.ToList(),
                Routes = _inventoryCoverageRoutes.Values.ToList()
            };
        }

        public ProtectActivity ActivityPeriod_GetProtect()
        {
            // Create protect activity by reading information collected during the period.
            ProtectActivity activity = new ProtectActivity
            {
                Attackers = _attackersActivityMap.Values.ToList(),
                Sent = DateTime.Now
            };
            // IDictionary in object graph cannot be serialized, so it needs to be replaced with Dictionary<T,T>
            if (activity.Attackers.Count > 0)
            {
                // Only needed when there are attackers, since the conversion replaces IDictionary
                // members with Dictionary for serialization.
                LanlaTra.Protect.SerializationUtil.ConvertIDictionaryToSerializableDictionaries(activity);
            }
            return activity;
        }


        public IConcurrentDictionary<long, int> ActivityPeriod_GetLogEnhancers()
        {
            // Returns the live dictionary, not a copy; a later period reset clears what the caller
            // holds.
            return _logEnhancerActivity;
        }

        public List<PossibleSecurityControlDTM> PotentialSecurityControlPeriod_GetControls()
        {
            return _newPotentialControls.Keys.ToList();
        }

        /// <summary>
        /// Potential controls are excluded here; they move through
        /// PotentialSecurityControlPeriod_Reset on their own schedule.
        /// </summary>
        public void ActivityPeriod_Reset()
        {
            // For both protect and inventory (left over from when we used to have different ActivityTracker subclasses)
            Interlocked.Exchange(ref _requestCount, 0);
            _urls.Clear();
            _userAgents.Clear();
            _technologies.Clear();
            _wsComponents.Clear();
            _ldapComponents.Clear();
            _dbComponents.Clear();
            _inventoryCoverageRoutes.Clear();
            //Protect Activity:
            _attackersActivityMap.Clear();
            _logEnhancerActivity.Clear();
        }

        public void LibraryPeriod_Reset()
        {
        }

        public void PotentialSecurityControlPeriod_Reset()
        {
            // Moves this period's controls into the reported set before clearing, so each is sent
            // once; controls added between the loop and Clear are lost.
            foreach (var control in _newPotentialControls.Keys)
            {
                _potentialControls.GetOrAdd(control, p => 1);
            }
            _newPotentialControls.Clear();
        }

        // Generic operation to add all new url and main class items to either inventory or assessment activity.
        private static void AddNewItemsToDict<T>(ICollection<T> items, IConcurrentDictionary<T, byte> dict)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            
            foreach (T item in items)
            {
                // The byte value is unused; the dictionary serves as a concurrent set.
                dict.GetOrAdd(item, str => 1);
            }
        }
    }
}
