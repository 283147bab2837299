using DalteNo.TeamServerMessages.Details;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Collects what a finding needs: rule id, paths, request and route data, the event route,
    /// extra properties, evidence and a hash.
    /// </summary>
    public class FindingSensors
    {
        /// <summary>
        /// path of the server running the application - i.e. D:\IIS-Test\Root (for IIS)
        /// </summary>
        private string _serverPath;

        public string ServerPath
        {
            get => _serverPath;
            set => _serverPath = value;
        }

        /// <summary>
        /// path of the application running on the server - i.e. D:\IIS-Test\Root\{appname}
        /// </summary>
        private string _applicationPath;
        public string ApplicationPath
        {
            get => _applicationPath;
            set => _applicationPath = value;
        }

        /// <summary>
        /// list of events in the route used 
        /// </summary>
        private List<AssessEvent> _events;

        /// <summary>
        /// Reading Events creates an empty list, so use HasEvents to test for events without
        /// allocating one.
        /// </summary>
        public List<AssessEvent> Events
        {
            // lazy-load the list - it's only needed if there's a finding
            get => _events ?? (_events = new List<AssessEvent>());
            set => _events = value;
        }

        /// <summary>
        /// DTM for http request
        /// </summary>
        private Common.TeamServerMessages.HttpRequestDTM _request;

        public Common.TeamServerMessages.HttpRequestDTM Request
        {
            get => _request;
            set => _request = value;
        }

        /// <summary>
        /// DTM for route being hit
        /// </summary>
        RouteBasedCoverageDTM _routeCoverageDTM;

        /// <summary>
        /// Only code inside this assembly can set the route.
        /// </summary>
        public RouteBasedCoverageDTM Route
        {
            get => _routeCoverageDTM;
            internal set => _routeCoverageDTM = value;
        }

        /// <summary>
        /// unique rule id
        /// </summary>
        private string _ruleId;

        public string RuleId
        {
            get => _ruleId;
            set => _ruleId = value;
        }

        /// <summary>
        /// contains extra key:value items to add to the Finding DTM
        /// </summary>
        private Dictionary<string, string> _properties;

        /// <summary>
        /// Reading Properties creates an empty dictionary, so use HasProperties to test for
        /// properties without allocating one.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            // lazy-load the list - it's only needed if there's a finding
            get => _properties ?? (_properties = new Dictionary<string, string>());
            set => _properties = value;
        }

        /// <summary>
        /// manually writes an evidence string to the Evidence
        /// </summary>
        private string _evidence;
        public string Evidence
        {
            get => _evidence;
            set => _evidence = value;
        }

        /// <summary>
        /// just creates empty object.
        /// </summary>
        public FindingSensors()
        {
        }

        /// <summary>
        /// constructs FindingSensors with ruleid, and server/path info
        /// </summary>
        public FindingSensors(string ruleId, string serverPath, string appPath)
        {
            // Events and Properties are left null here and are created only when first read.
            RuleId = ruleId;
            ServerPath = serverPath;
            ApplicationPath = appPath;
        }

        /// <summary>
        /// returns whether it has events
        /// </summary>
        /// <returns>true/false</returns>
        public bool HasEvents()
        {
            // Checks the field rather than the property, so checking never creates the list.
            return !(_events == null || _events.Count == 0);
        }

        /// <summary>
        /// returns whether it has properties
        /// </summary>
        /// <returns>true/false</returns>
        public bool HasProperties()
        {
            // Checks the field rather than the property, so checking never creates the dictionary.
            return !(_properties == null || _properties.Count == 0);
        }

        /// <summary>
        /// hash value of the finding
        /// </summary>
        private long _hash;

        public long Hash
        {
            get => _hash;
            set => _hash = value;
        }
    }
}
