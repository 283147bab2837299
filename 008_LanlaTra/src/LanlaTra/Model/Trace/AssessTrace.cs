using System.Collections.Generic;

namespace LanlaTra.Model.Trace {
	public class AssessTrace {
		// Adding/Removing events from this list needs to be thread safe: We append while it might be trying to snapshot
		// at the same time
		readonly List<AssessEvent> _events;
		readonly object _addLock = new object();

		public int EventsCount => _events.Count;

		public AssessEvent TopEvent { get; private set; }


		public AssessTrace(AssessEvent sourceEvent) {
			_events = new List<AssessEvent> { sourceEvent };
			TopEvent = sourceEvent;
		}

		public AssessTrace(List<AssessTrace> previousTraces, AssessEvent traceEvent) {
			_events = new List<AssessEvent>();

			// Each previous trace's events are appended in list order, ahead of the new event. A
			// null list gives a trace holding only the new event.
			if (previousTraces != null) {
				foreach (var trace in previousTraces) {
					// Will be listed from Top -> Bottom
					_events.AddRange(trace.GetEventsSnapshot());
				}
			}

			_events.Add(traceEvent);

			TopEvent = traceEvent;
		}

		public AssessTrace(AssessTrace previousTrace, AssessEvent traceEvent) {
			_events = new List<AssessEvent>();
			// previousTrace must not be null.
			_events.AddRange(previousTrace.GetEventsSnapshot());
			_events.Add(traceEvent);
			TopEvent = traceEvent;
		}

		public virtual void AddEvent(AssessEvent newEvent) {
			lock (_addLock) {
				_events.Add(newEvent);
				TopEvent = newEvent;
			}
		}

		/// <summary>
		/// Returns a list that is safe to enumerate without locking. New additions to the list while enumerating
		/// will not be included.
		/// </summary>
		public virtual IReadOnlyList<AssessEvent> GetEventsSnapshot() {
			lock (_addLock) {
				// The snapshot shares the live list and only freezes the count. This relies on
				// events only ever being appended, so items below the count never change.
				return new EventsSnapshot(_events, _events.Count);
			}
		}

		readonly struct EventsSnapshot : IReadOnlyList<AssessEvent> {
			readonly List<AssessEvent> _events;
			readonly int _stableCount;

			public EventsSnapshot(List<AssessEvent> events, int stableCount) {
				this._events = events ?? throw new System.InvalidOperationException($"'{nameof(events)}' is null");
				this._stableCount = stableCount;
			}

			public IEnumerator<AssessEvent> GetEnumerator() {
				for (var i = 0; i < this.Count; i++) {
					yield return _events[i];
				}
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
			public int Count => this._stableCount;

			public AssessEvent this[int index] {
				get {
					// Indices at or past the frozen count are rejected even if the list has grown
					// since the snapshot.
					if (index < 0 || index >= this.Count) throw new System.ArgumentOutOfRangeException();

					return _events[index];
				}
			}
		}
	}
}
