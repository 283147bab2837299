using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public class FindingSensors
    {
        List<AssessEvent> _events;
        Dictionary<string, string> _properties;

        /// <summary>
        /// Absolute path to the application on server. nullable
        /// </summary>
        public string ServerPath { get; set; }

        /// <summary>
        /// Absolute path to the application in applications host, can be blank for not-fully
        /// networked applications (console, windows form, etc)
        /// </summary>
        public string ApplicationPath { get; set; }

        /// <summary>
        /// List of assessment events for this finding
        /// </summary>
        public List<AssessEvent> Events
        {
            get
            {
                // Created when first read; HasEvents checks the field so that it does not create
                // the list.
                return _events != null ? _events : (_events = new List<AssessEvent>());
            }
            set { _events = value; }
        }

        /// <summary>
        /// OWASP Request Info
        /// </summary>
        public HttpRequestDTM Request { get; set; }

        /// <summary>
        /// OWASP Route based coverage info
        /// </summary>
        public RouteBasedCoverageDTM Route { get; internal set; }

        /// <summary>
        /// Unique Vulnerability ID for this finding
        /// </summary>
        public string RuleId { get; set; }

        /// <summary>
        /// Name/value pair lists used to pass vulnerability specific data to the server.  These are specific to each
        /// Vulnerability and should be documented as such
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                return _properties != null ? _properties : (_properties = new Dictionary<string, string>());
            }
            set { _properties = value; }
        }

        /// <summary>
        /// Evidence of finding in JSON string format
        /// </summary>
        public string Evidence { get; set; }

        public FindingSensors()
        {

        }

        public FindingSensors(string ruleId, string serverPath, string appPath)
        {
            RuleId = ruleId;
            ServerPath = serverPath;
            ApplicationPath = appPath;
        }

        public bool HasEvents()
        {
            // Reads the field directly so that checking does not create an empty list.
            if (_events != null && _events.Count > 0)
            {
                return true;
            }
            return false;
        }

        public bool HasProperties()
        {
            // Same rule as HasEvents: a check never creates the dictionary.
            if (_properties != null && _properties.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Callers set this value; this class never works it out.
        /// </summary>
        public long Hash { get; set; }

    }
}
