/*
 * Derives tags for a string produced from a Uri. When the first event of the first previous trace
 * is one of three request URL getters, it treats the new string from a start position found by
 * UriTagRangeHelper through its end as tainted, giving it one range per qualifying source tag.
 * Otherwise it falls back to the normal creator. It returns false when previous traces or events
 * are missing, when the string is empty, when this object is not a Uri, when no start is found, or
 * when no tags remain.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    public class UriStringTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// These signatures are compared exactly with the first event's Signature.
        /// </summary>
        private const string HttpRequest_get_url_sig = "System.Uri System.Web.HttpRequest.get_Url()";
        private const string UnvalidatedRequestValues_get_url_sig = "System.Uri System.Web.UnvalidatedRequestValues.get_Url()";
        private const string HttpRequestMessage_get_url_sig = "System.Uri System.Net.Http.HttpRequestMessage.get_RequestUri()";

        private readonly UriTagRangeHelper _uriTagRangeHelper;

        /// <summary>
        /// The application path and signature are passed only to the helper, which does the
        /// start-position search.
        /// </summary>
        public UriStringTraceCreator(IConfig config, string applicationPath, string sig) : base(config)
        {
            _uriTagRangeHelper = new UriTagRangeHelper(applicationPath, sig);
        }

        public override bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule,
            object target, IAssessContext assessContext)
        {
            List<AssessTrace> originalTraces = tracking.PreviousTraces;
            // This guard comes before indexing PreviousTraces[0] and Events[0].
            if (originalTraces == null || tracking.PreviousTraces.Count == 0)
            {
                return false;
            }

            AssessTrace trace = tracking.PreviousTraces[0];
            if (trace.Events == null || trace.Events.Count == 0)
            {
                return false;
            }

            if (IsUriConstructionAllowed(trace))
            {
                string newAbsoluteUri = target as string;
                if (string.IsNullOrEmpty(newAbsoluteUri))
                {
                    return false;
                }
                Uri previousUri = context.ThisObject as Uri;
                if (previousUri == null)
                {
                    return false;
                }
                int start = _uriTagRangeHelper.FindStart(previousUri, newAbsoluteUri);
                // The helper returns -1 when it finds no start position, and nothing is tainted in
                // that case.
                if (start == -1)
                {
                    return false;
                }

                // Stop is the last index, inclusive. For a 10-character string, stop is 9, and a
                // start of 10 returns false.
                int stop = newAbsoluteUri.Length - 1;
                if (start > stop)
                {
                    return false;
                }

                //get the top event tags and create new tags for the absolute uri
                List<TagRange> tags = trace.TopEvent.TagRanges.TagRangeList;
                TagRanges tagRanges = new TagRanges();
                for (int i = 0; i < tags.Count; i++)
                {
                    TagRange tag = tags[i];
                    // A source tag is kept if its Stop is -1 or ends after start. Each kept tag
                    // becomes one range from start to stop under its own tag name, so every kept
                    // tag covers the whole tail. For example, with start 7, a tag stopping at 4 is
                    // dropped, while one stopping at 12 gives the range 7 to stop.
                    if (tag.Stop == -1 || tag.Stop > start)
                    {
                        tagRanges.AddTagRange(start, stop, tags[i].Tag);
                    }
                }

                if (!tagRanges.HasTags())
                {
                    return false;
                }
                //Add tags to new trace
                MethodSnapshot snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTraces, false);
                snapshot.UpdateTracked(ref tracking);
                AssessEvent newEvent = AssessEventFactory.CreateForPropagator(rule, snapshot, tagRanges, tracking.PreviousTraces, assessContext);
                tracking.NewTrace = new AssessTrace(tracking.PreviousTraces, newEvent);
                return true;

            }
            else
            {
                // Otherwise the behaviour is the same as the traditional normal propagator generation
                AssessTrace trace2 = NormalTraceCreator.CreateTraceIfCommandHasTags(ref context, ref tracking, rule, assessContext, _shouldCaptureStackTraces);
                // A fallback trace is accepted only if it holds at least one event.
                if (trace2 != null && trace2.Events.Count > 0)
                {
                    tracking.NewTrace = trace2;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the trace's first event is checked, not its top event.
        /// </summary>
        private bool IsUriConstructionAllowed(AssessTrace trace)
        {
            AssessEvent firstEvent = trace.Events[0];
            if (firstEvent.Signature == HttpRequest_get_url_sig ||
                firstEvent.Signature == UnvalidatedRequestValues_get_url_sig ||
                firstEvent.Signature == HttpRequestMessage_get_url_sig)
            {
                return true;
            }
            return false;
        }
    }
}
