/*
 * Holds the events, properties and evidence that back one finding for a rule. Events and
 * Properties are created empty on first read, while HasEvents and HasProperties check the backing
 * fields, so they report false without allocating.
 */
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public class FindingSensors
    {
        private IReadOnlyList<AssessEvent> _events;

        /// <summary>
        /// Reading Events when none were set stores a new empty list, so later reads return that
        /// same instance.
        /// </summary>
        public IReadOnlyList<AssessEvent> Events => _events ?? (_events = new List<AssessEvent>());
        public string RuleId { get; set; }

        private Dictionary<string, string> _properties;

        public Dictionary<string, string> Properties
        {
            get => _properties ?? (_properties = new Dictionary<string, string>());
            set => _properties = value;
        }

        public string Evidence { get; set; }

        public FindingSensors(string ruleId)
        {
            RuleId = ruleId;
        }

        public FindingSensors(string ruleId, IReadOnlyList<AssessEvent> events)
        {
            RuleId = ruleId;
            _events = events;
        }

        public bool HasEvents()
        {
            return _events != null && _events.Count > 0;
        }

        public bool HasProperties()
        {
            return _properties != null && _properties.Count > 0;
        }

        public long Hash { get; set; }
    }
}
