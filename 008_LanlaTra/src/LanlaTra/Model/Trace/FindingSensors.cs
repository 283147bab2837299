using System.Collections.Generic;

namespace LanlaTra.Model.Trace {
	/// <summary>
	/// POD for gathering Assess information
	/// </summary>
	public class FindingSensors {
		private IReadOnlyList<AssessEvent> _events = null;
		private Dictionary<string, string> _properties = null;

		/// <summary>
		/// Created lazily on first read, so a read leaves Events non-null but still empty.
		/// </summary>
		public IReadOnlyList<AssessEvent> Events => _events ?? (_events = new List<AssessEvent>());
		public string RuleId { get; set; }

		public Dictionary<string, string> Properties {
			get => _properties ?? (_properties = new Dictionary<string, string>());
			// Null may be assigned; the next read then creates a new empty dictionary.
			set => _properties = value;
		}

		public string Evidence { get; set; }

		public FindingSensors(string ruleId) {
			RuleId = ruleId;
		}

		public FindingSensors(string ruleId, IReadOnlyList<AssessEvent> events) {
			RuleId = ruleId;
			_events = events;
		}

		/// <summary>
		/// Checks the backing field so that asking does not create an empty list.
		/// </summary>
		public bool HasEvents() {
			if (_events == null || _events.Count == 0) {
				return false;
			}

			return true;
		}

		public bool HasProperties() {
			if (_properties == null || _properties.Count == 0) {
				return false;
			}

			return true;
		}

		// The hash meant to uniquely identify a finding is deterministic. In .NET Framework, if this isn't serialized
		// it'll be recreated when said finding is deserialized from TeamServer.
		public long Hash { get; set; }
	}
}
