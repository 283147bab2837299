using LanlaTra.Model.EventCapture;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// An assess event trace. This is the DFD between two hook points, and shows how data "flows" between them.
    /// </summary>
    public class AssessTrace
    {
        public int EventsCount => _events.Count;
        public AssessEvent TopEvent { get; private set; }

        public AssessTrace(AssessEvent sourceEvent)
        {
            _events = new List<AssessEvent> { sourceEvent };
            TopEvent = sourceEvent;
        }

        /// <summary>
        /// The new trace holds every event of every previous trace in order, followed by the new
        /// event, which becomes the top event; a null list leaves only the new event.
        /// </summary>
        public AssessTrace([MaybeNull] List<AssessTrace> previousTraces, AssessEvent traceEvent)
        {
            _events = new List<AssessEvent>();

            if (previousTraces != null)
            {
                foreach (var trace in previousTraces)
                {
                    // Copying from snapshots means events that other threads add afterwards are
                    // not included.
                    _events.AddRange(trace.GetEventsSnapshot());
                }
            }

            _events.Add(traceEvent);
            TopEvent = traceEvent;
        }

        public AssessTrace([NotNull] AssessTrace previousTrace, AssessEvent traceEvent)
        {
            _events = new List<AssessEvent>();
            _events.AddRange(previousTrace.GetEventsSnapshot());
            TopEvent = traceEvent;
            _events.Add(traceEvent);
        }

        /// <summary>
        /// We base a finding on the top event.
        /// </summary>
        /// <param name="newEvent"></param>
        public virtual void AddEvent(AssessEvent newEvent)
        {
            // TopEvent and the list are updated under one lock, so a snapshot never sees the list
            // and top event out of step.
            lock(_addLock)
            {
                TopEvent = newEvent;
                _events.Add(newEvent);
            }
        }

        /// <summary>
        /// Retrieve a snapshot of the current events.
        /// Added to address an inconsistent iteration issue, if AssessTrace.AddEvent or MethodTracker.PopAndParentMethodTracker are called during an iteration.
        /// </summary>
        /// <returns>A thread-safe list of AssessEvents.</returns>
        public virtual IReadOnlyList<AssessEvent> GetEventsSnapshot()
        {
            lock (_addLock)
            {
                // The snapshot shares the live list but fixes the count now, so later appends are
                // not visible; this relies on events only ever being appended, never removed or
                // reordered.
                return new EventsSnapshot(_events, _events.Count);
            }
        }

        private readonly object _addLock = new object();
        private readonly List<AssessEvent> _events;

        /// <summary>
        /// Stable enumeration of events.
        /// </summary>
        private readonly struct EventsSnapshot : IReadOnlyList<AssessEvent>
        {
            private readonly List<AssessEvent> _events;
            private readonly int _stableCount;

            /// <summary>
            /// Create an instance of the <see cref="EventsSnapshot"/> struct.
            /// </summary>
            /// <param name="events">A list of <see cref="AssessEvent"/> objects.</param>
            /// <param name="stableCount">The number of elements to include in the snapshot.</param>
            /// <exception cref="InvalidOperationException"></exception>
            public EventsSnapshot(List<AssessEvent> events, int stableCount)
            {
                _events = events ?? throw new InvalidOperationException("'List<AssessEvent> events' is null");
                _stableCount = stableCount;
            }

            public IEnumerator<AssessEvent> GetEnumerator()
            {
                int i = 0;
                // Enumeration stops at the captured count even if the underlying list has since
                // grown.
                while (i < Count)
                {
                    yield return _events[i];
                    i++;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Returns the number of elements in the snapshot.
            /// </summary>
            public int Count => _stableCount;

            /// <param name="index">An index value.</param>
            /// <exception cref="ArgumentOutOfRangeException"></exception>
            public AssessEvent this[int index]
            {
                get
                {
                    // Indexes past the captured count throw even when the live list holds more
                    // items.
                    if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException();
                    return _events[index];
                }
            }
        }
    }
}
