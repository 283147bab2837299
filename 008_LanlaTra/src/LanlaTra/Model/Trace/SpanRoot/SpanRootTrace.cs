using System;
using System.Collections.Generic;

using LanlaTra.Model.Trace.Event;

namespace LanlaTra.Model.Trace.SpanRoot;
/// <summary>
/// An AssessEvent holding only those tag ranges of another event that fall within a span root.
/// </summary>
public class SpanRootAssessEvent : AssessEvent
{
    /// <summary>
    /// Item2 is used as the span's start offset and Item3 as its length.
    /// </summary>
    public SpanRootAssessEvent(Tuple<long, int, int> spanRootKey, AssessEvent assessEvent)
    {
        TagRanges = new TagRanges();
        // Only the top event's ranges that TryCreateSubset accepts are kept.
        TagRanges.Subset(assessEvent.TagRanges, spanRootKey.Item2, spanRootKey.Item3);

        ObjectId = assessEvent.ObjectId;
    }
}

/// <summary>
/// A trace for a span root that forwards its events to the original trace,
/// shifting their tag ranges by the span root offset.
/// </summary>
public class SpanRootTrace : AssessTrace
{
    private readonly Tuple<long, int, int> _spanRootKey;

    public SpanRootTrace(AssessTrace assessTrace, Tuple<long, int, int> spanRootKey) :
        base(new SpanRootAssessEvent(spanRootKey, assessTrace.TopEvent))
    {
        OriginalTrace = assessTrace;
        _spanRootKey = spanRootKey;
    }

    public AssessTrace OriginalTrace { get; init; }

    public override void AddEvent(AssessEvent newEvent)
    {
        // Incoming ranges are relative to the span. Inserting at 0 shifts every range right by the
        // offset, so with offset 4, (0,2) becomes (4,6). This changes newEvent's ranges in place.
        if (_spanRootKey.Item2 > 0)
        {
            newEvent.TagRanges?.Insert(0, _spanRootKey.Item2);
        }

        OriginalTrace.AddEvent(newEvent);
    }

    public override IReadOnlyList<AssessEvent> GetEventsSnapshot()
    {
        // AddEvent forwards to OriginalTrace without calling the base, so the snapshot is read
        // from there too.
        return OriginalTrace.GetEventsSnapshot();
    }
}
