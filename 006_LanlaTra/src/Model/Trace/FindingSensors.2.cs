using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Model.Trace
{
/// <summary>
/// A finding. This includes the trailing edge trace (if any), where the vulnerability was found, and the properties of the circumstances.
/// When a finding is discovered, the Agent needs to send a list of these to the TeamServer.
/// </summary>
    public class FindingSensors
    {
        // Members //////////////////////////////////////////////////////////////////////////////

        private List<AssessEvent> _events;
        /// <summary>
        /// Both backing fields are created lazily, which lets HasEvents and HasProperties report
        /// emptiness without allocating anything.
        /// </summary>
        private Dictionary<string, string> _properties;

        /// <summary>
        /// Full server path with spaces replaced.
        /// This is the hostname that updated from mint. This is likely different
        /// to the one on metadata, which is the first server path on the current or last request.
        /// Sort of inappriopirately named - it's not the app path (its the server name).
        /// </summary>
        public string ServerPath { get; set; }

        /// <summary>
        /// The actual contexpath that was in place when the vulnerability was found.
        /// This is not the same as the app path as the application is known,
        /// by the context. this is the full base URL to the app.
        /// </summary>
        public string ApplicationPath { get; set; }

        /// <summary>
        /// The getter never returns null. If the setter is given null, the next get swaps in a
        /// fresh empty list.
        /// </summary>
        public List<AssessEvent> Events
        {
            get
            {
                if (_events == null) _events = new List<AssessEvent>();
                return _events;
            }
            set => _events = value;
        }

        public HttpRequestDTM Request { get; set; }

        /// <summary>
        /// Route can only be assigned from inside this assembly.
        /// </summary>
        public RouteBasedCoverageDTM Route { get; internal set; }

        public string RuleId { get; set; }

        /// <summary>
        /// There is no setter, so callers fill the dictionary that this getter returns.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                if (_properties == null) _properties = new Dictionary<string, string>();
                return _properties;
            }

        }

        public string Evidence { get; set; }

        public FindingSensors()
        {   }

        /// <summary>
        /// Convenience constructor.
        /// </summary>
        /// <param name="ruleId">the rule that detected and triggered this finding event.</param>
        /// <param name="serverPath">server path including spaces.</param>
        /// <param name="appPath">actual context path.</param>
        public FindingSensors(string ruleId, string serverPath, string appPath)
        {
            this.RuleId = ruleId;
            this.ServerPath = serverPath;
            this.ApplicationPath = appPath;
        }
        
        /// <summary>
        /// This reads the field directly rather than the property, so calling it never creates the
        /// list.
        /// </summary>
        public bool HasEvents()
        {
            if ((_events == null) || (_events.Count == 0))
            {
                return false; // Safe guarding against empty finding
            }

            return true;
        }

        /// <summary>
        /// This reads the field directly, so an unused Properties dictionary is never allocated
        /// just to be checked.
        /// </summary>
        public bool HasProperties()
        {
            if ((_properties == null) || (_properties.Count == 0))
            {
                return false; // Safe guarding against empty finding
            }

            return true;
        }

        public long Hash { get; set; }
    }
}
