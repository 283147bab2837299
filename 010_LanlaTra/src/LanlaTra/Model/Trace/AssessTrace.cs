/*
 * Keeps the ordered chain of events behind one trace, with TopEvent always the most recently
 * added. A trace starts from a single event, or from copies of the events of one or more earlier
 * traces followed by the new event. Additions and snapshots share one lock, and a snapshot reads
 * the live list only up to the count seen when it was taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    public class AssessTrace
    {
        private readonly object _addLock = new object();
        private readonly List<AssessEvent> _events;
        public int EventsCount => _events.Count;
        public AssessEvent TopEvent { get; private set; }

        public AssessTrace(AssessEvent sourceEvent)
        {
            _events = new List<AssessEvent> {sourceEvent};
            TopEvent = sourceEvent;
        }

        /// <summary>
        /// Previous traces are concatenated in list order and then the new event is appended;
        /// traces of 2 and 3 events give a trace of 6 with the new event on top. A null list yields
        /// just the new event.
        /// </summary>
        public AssessTrace(List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            _events = new List<AssessEvent>();
            if (previousTraces != null)
            {
                foreach (var assessTrace in previousTraces)
                {
                    _events.AddRange(assessTrace.GetEventsSnapshot());
                }
            }
            _events.Add(traceEvent);
            TopEvent = traceEvent;
        }

        public AssessTrace(AssessTrace previousTrace, AssessEvent traceEvent)
        {
            _events = new List<AssessEvent>();
            _events.AddRange(previousTrace.GetEventsSnapshot());
            _events.Add(traceEvent);
            TopEvent = traceEvent;
        }

        public virtual void AddEvent(AssessEvent newEvent)
        {
            lock (_addLock)
            {
                TopEvent = newEvent;
                _events.Add(newEvent);
            }
        }

        /// <summary>
        /// Returns a view rather than a copy; events added afterwards lie beyond the captured count
        /// and stay invisible to it.
        /// </summary>
        public virtual IReadOnlyList<AssessEvent> GetEventsSnapshot()
        {
            lock (_addLock)
            {
                return new EventsSnapshot(_events, _events.Count);
            }
        }

        /// <summary>
        /// Read-only view over the first events of the list, taken without copying the list
        /// </summary>
        private readonly struct EventsSnapshot : IReadOnlyList<AssessEvent>
        {
            private readonly List<AssessEvent> _events;
            private readonly int _stableCount;

            public EventsSnapshot(List<AssessEvent> events, int stableCount)
            {
                _events = events ??
                          throw new InvalidOperationException($"'List<AssessEvent> {nameof(events)}' is null");
                _stableCount = stableCount;
            }

            public IEnumerator<AssessEvent> GetEnumerator()
            {
                for (var i = 0; i < Count; i++)
                {
                    yield return _events[i];
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public int Count => _stableCount;

            public AssessEvent this[int index]
            {
                get
                {
                    // Bounds are checked against the captured count, not the list size, so index 3
                    // of a 3-event snapshot throws even if the list has since grown.
                    if (index < 0 || index >= Count)
                    {
                        throw new System.ArgumentOutOfRangeException();
                    }

                    return _events[index];
                }
            }
        }
    }
}
