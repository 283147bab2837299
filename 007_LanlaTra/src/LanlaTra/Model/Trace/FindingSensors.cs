/*
 * Carries one finding: a rule ID, an optional list of assess events, custom string properties,
 * evidence text and a hash. Events and Properties create their collections on first read, so
 * HasEvents and HasProperties test the backing fields instead and report emptiness without
 * allocating.
 */
using System.Collections.Generic;
using LanlaTra.Model.EventCapture;

namespace LanlaTra.Model.Trace
{
    public class FindingSensors
    {
        /// <summary>
        /// Used to serialize the AssessEvents
        /// </summary>
        private IReadOnlyList<AssessEvent> _events;

        /// <summary>
        /// Events has no setter, so events come only from the second constructor; reading it with
        /// none supplied stores an empty list.
        /// </summary>
        public IReadOnlyList<AssessEvent> Events => _events ?? (_events = new List<AssessEvent>());
        public string RuleId { get; set; }
        private Dictionary<string, string> _properties;

        /// <summary>
        /// Custom info about this particular finding.
        /// </summary>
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

        /// <summary>
        /// Hash value; must match the nexus's hash value.
        /// </summary>
        public long Hash { get; set; }

        /// <summary>
        /// False both when no list was given and when the given list is empty.
        /// </summary>
        public bool HasEvents()
        {
            if (_events == null)
                return false;

            return _events.Count > 0;
        }

        public bool HasProperties()
        {
            if (_properties == null)
                return false;

            return _properties.Count > 0;
        }

    }
}
