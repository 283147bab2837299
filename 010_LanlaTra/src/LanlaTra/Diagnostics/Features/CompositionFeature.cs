/*
 * Builds an inventory of what the application contacts and loads. Web service, database and LDAP
 * endpoints are each counted once per distinct value, ignoring case, in their own
 * UniqueInstancesCounter. Libraries are kept per id: LibraryObserved creates an entry the first
 * time it sees an id and merges each later report into it. GetObservedLibraries returns the same
 * live dictionary, so readers see entries added afterwards.
 */
using DalteNo.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Diagnostics.Features
{
    public partial class CompositionFeature
    {
        #region Privates

        private readonly IConfiguration _configuration;

        // Explicitly initialized for thread safety.
        private readonly UniqueInstancesCounter<string> _webServicesCounter = new UniqueInstancesCounter<string>(StringComparer.OrdinalIgnoreCase);

        // Explicitly initialized for thread safety.
        private readonly UniqueInstancesCounter<string> _databasesCounter = new UniqueInstancesCounter<string>(StringComparer.OrdinalIgnoreCase);

        // Explicitly initialized for thread safety.
        private readonly UniqueInstancesCounter<string> _ldapEndpointCounter = new UniqueInstancesCounter<string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Methods

        public CompositionFeature(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public bool GetEnabled()
        {
            return _configuration.GetBoolValue("inventory.enable");
        }

        public void WebServiceObserved(string endpoint)
        {
            _webServicesCounter.IncrementIfUnique(endpoint);
        }

        public int GetWebServiceObservedCount()
        {
            return _webServicesCounter.Count;
        }

        public void DatabaseObserved(string endpoint)
        {
            _databasesCounter.IncrementIfUnique(endpoint);
        }

        public int GetDatabaseObservedCount()
        {
            return _databasesCounter.Count;
        }

        public void LdapEndpointObserved(string endpoint)
        {
            _ldapEndpointCounter.IncrementIfUnique(endpoint);
        }

        public int GetLdapEndpointObservedCount()
        {
            return _ldapEndpointCounter.Count;
        }

        #endregion

        #region Library

        private readonly ConcurrentDictionary<ulong, Library> _libraries = new ConcurrentDictionary<ulong, Library>();

        public void LibraryObserved(
            ulong id,
            string friendlyName,
            string version,
            IEnumerable<string> usedClasses,
            int totalClasses,
            IEnumerable<string> modulePaths)
        {
            // Reports without a friendly name are dropped before any entry is created or updated.
            if (friendlyName == null)
                return;

            // GetOrAdd returns the stored Library for the id, so the name, version and class total
            // from the first accepted report are kept. Later reports with the same id only add
            // classes and module paths.
            _libraries
                .GetOrAdd(id, _ => new Library(friendlyName, version, totalClasses))
                .Update(usedClasses, modulePaths);
        }

        public IReadOnlyDictionary<ulong, Library> GetObservedLibraries()
        {
            return _libraries;
        }

        public partial class Library
        {
            readonly object _lock;

            public string FriendlyName { get; }

            public string Version { get; }

            public int TotalDiscoveredClasses { get; }

            public int TotalObservedClasses => ObservedClasses.Count;

            public IReadOnlyCollection<string> ModulePaths { get; private set; }

            public IReadOnlyCollection<string> ObservedClasses { get; private set; }

            public void Update(
                IEnumerable<string> usedClasses,
                IEnumerable<string> modulePaths)
            {
                // The lock makes each read-concat-replace step atomic, so two concurrent updates
                // cannot both read the old set and lose each other's additions.
                lock (_lock)
                {
                    // A new set replaces the old one instead of being changed in place, so a
                    // reader holding the previous collection never sees it change. Duplicates
                    // collapse: {A,B} merged with {B,C} gives three classes.
                    ObservedClasses = new HashSet<string>(ObservedClasses.Concat(usedClasses));
                    ModulePaths = new HashSet<string>(ModulePaths.Concat(modulePaths));
                }
            }
        }

        #endregion
    }
}
