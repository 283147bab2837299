/*
 * Rewrites taint ranges on a finding's events when a tracked value is reported as a placeholder
 * ending in @ and its hash, so that the event's first untrusted range spans that whole text. For
 * each event, a location code picks which value to check: Source for METHOD events and Target for
 * every other type.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    public class TagRangeMutator : IVulnerabilityMutator
    {
        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (vulnerability.Events.Count == 0)
                return;

            foreach (var vulnerabilityEvent in vulnerability.Events)
            {
                switch (vulnerabilityEvent.Type)
                {
                    case DalteNo.Model.SensorEventType.METHOD:
                        ChangeEventRenderedTagRange(vulnerabilityEvent, vulnerabilityEvent.Source);
                        continue;
                    default:
                        ChangeEventRenderedTagRange(vulnerabilityEvent, vulnerabilityEvent.Target);
                        break;
                }
            }
        }

        private static void ChangeEventRenderedTagRange(EventDTM eventDtm, string tagRangeSource)
        {
            // In the location code, O selects the event's Object, R its Ret, and any code starting
            // with P selects argument entries. A null or unrecognized code changes nothing.
            switch (tagRangeSource)
            {
                case null:
                    return;
                case "O":
                    ChangeObjectTagRangesToRenderedTagRange(eventDtm.Object, eventDtm.TaintRanges);
                    return;
                case "R":
                    ChangeObjectTagRangesToRenderedTagRange(eventDtm.Ret, eventDtm.TaintRanges);
                    return;
                default:
                    if (tagRangeSource.StartsWith("P"))
                    {
                        for (var i = 0; i < (eventDtm.Args?.Count ?? 0); i++)
                        {
                            // Each argument whose index, written in decimal, ends the code is
                            // rewritten; for example, P1 with three arguments matches only i = 1.
                            if (tagRangeSource.EndsWith(i.ToString()))
                            {
                                ChangeObjectTagRangesToRenderedTagRange(eventDtm.Args[i], eventDtm.TaintRanges);
                            }
                        }
                    }
                    break;
            }
        }

        private static void ChangeObjectTagRangesToRenderedTagRange(ObjectDTM objectDTM, List<EventTaintRangeDTM> tagRanges)
        {
            // This method changes an object's tagRange value to rendered value.

            if (objectDTM == null)
                return;
            if (tagRanges == null)
                return;
            if (string.IsNullOrEmpty(objectDTM.Value))
                return;
            // Only values of the form text@hash, where hash is this object's Hash, are adjusted;
            // other values keep their ranges.
            if (!objectDTM.Value.EndsWith($"@{objectDTM.Hash}"))
                return;

            // Only the first Untrusted range in the event's list is changed, and then the method
            // returns. The range becomes 0 to the value length, so Foo@1234 yields 0:8.
            foreach (var tagRange in tagRanges)
            {
                switch (tagRange.Tag)
                {
                    case EventTag tag when tag == EventTag.Untrusted:
                        tagRange.Range = $"0:{objectDTM.Value.Length}";
                        return;
                }
            }
        }
    }
}
