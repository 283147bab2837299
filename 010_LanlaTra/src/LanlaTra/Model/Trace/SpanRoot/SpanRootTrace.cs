/*
 * Presents an existing trace under its own top event built from a span-root key, while keeping
 * every event in the original trace. The base trace gets a SpanRootAssessEvent made from the key
 * and the original top event; added events are forwarded to, and snapshots read from, the
 * original.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Model.Trace.SpanRoot
{
    public class SpanRootTrace : AssessTrace
    {
        public AssessTrace OriginalTrace { get; init; }
        private readonly Tuple<long, int, int> _spanRootKey;

        public SpanRootTrace(AssessTrace assessTrace, Tuple<long, int, int> spanRootKey): base(new SpanRootAssessEvent(spanRootKey, assessTrace.TopEvent))
        {
            OriginalTrace = assessTrace;
            _spanRootKey = spanRootKey;
        }
        public override void AddEvent(AssessEvent newEvent)
        {
            // A positive second key item is put at the front of the event's tag ranges before
            // forwarding; events without tag ranges are forwarded unchanged.
            if (_spanRootKey.Item2 > 0)
                newEvent.TagRanges?.Insert(0, _spanRootKey.Item2);
            OriginalTrace.AddEvent(newEvent);
        }
        public override IReadOnlyList<AssessEvent> GetEventsSnapshot()
        {
            return OriginalTrace.GetEventsSnapshot();
        }
    }
}
