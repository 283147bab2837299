/*
 * Builds a propagation trace for a string-keyed lookup on a NameValueCollection and marks where
 * the tainted value came from. Create first asks the trace builder for a trace and reads the
 * second-to-last event in its snapshot as the collection getter. For the ServerVariables getter it
 * treats QUERY_STRING as query-string input and HTTP_-prefixed keys as headers. Other lookups copy
 * the getter's source type onto the top event. Key names are recorded per thread in the assess
 * context's input sources, and header tag ranges pass through the tag filter before the plan is
 * returned.
 */
using System.Collections.Generic;
using System.Threading;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This is the trace creator for the get by string index method of NameValueCollection. AssessTrace will be created
    /// at this point if taints exists
    /// </summary>
    public class NvcGetByStringIndexTraceCreator : SingleTargetTraceCreator
    {
        /// <summary>
        /// Compared for exact equality against the signature of the getter event to detect
        /// Request.ServerVariables lookups.
        /// </summary>
        private const string RequestServerVariablesSig = "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_ServerVariables()";
        /// <summary>
        /// ServerVariables keys with this prefix are headers, e.g. "HTTP_USER_AGENT".
        /// </summary>
        private const string ServerVariableHttpHeaderPrefix = "HTTP_";
        private const string ServerVariableQueryString = "QUERY_STRING";
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

        /// <summary>
        /// Sets the relevant info.
        /// </summary>
        /// <param name="rule"></param>
        public NvcGetByStringIndexTraceCreator(PropagatorRule rule,
                                               ITagCommand tagCommand,
                                               IPropagationTraceBuilder traceBuilder,
                                               IThreadDataContainer threadDataContainer,
                                               INvcPropagationTagFilter nvcPropagationTagFilter)
            : base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _nvcPropagationTagFilter = nvcPropagationTagFilter;
        }

        /// <summary>
        /// Returns null when no trace is built or it has fewer than two events; otherwise returns a
        /// plan that attaches the trace to the target.
        /// </summary>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            var trace = TraceBuilder.Create(Rule, ref context, tracking, TagCommand);

            if (trace == null)
            {
                return null;
            }

            var events = trace.GetEventsSnapshot();

            // At least two events are required because the getter event is read at index Count -
            // 2.
            if (events.Count == 0 || trace.TopEvent == null || events.Count < 2)
            {
                return null;
            }

            var nvcGetEvent = events[events.Count - 2];
            // Null when the first argument is not a string, such as an integer index; every later
            // step guards against a null key.
            var keyName = context.ParamArray[0] as string;

            // Check for query string or header
            if (nvcGetEvent.Signature == RequestServerVariablesSig)
            {
                // An exact, case-sensitive match returns early, so no input source is recorded and
                // no tag filtering runs for the query string.
                if (keyName != null &&
                    keyName == ServerVariableQueryString)
                {
                    trace.TopEvent.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;
                    return new TraceUpdatePlan(target, trace);
                }

                if (keyName != null &&
                    keyName.StartsWith(ServerVariableHttpHeaderPrefix))
                {
                    // Example: "HTTP_REFERER" becomes header "REFERER", and its Xss tag ranges are
                    // filtered.
                    return CreatePlanForHeaderServerVariable(trace.TopEvent, keyName, trace, target);
                }
            }

            // Does this set the previous event? No - it sets the top event, for finding the source
            trace.TopEvent.InputOriginSourceType = nvcGetEvent.InputOriginSourceType;
            // ServerVariables keys that are neither QUERY_STRING nor HTTP_-prefixed also reach
            // this point and take the getter event's source type.
            trace.TopEvent.InputOriginSourceName = keyName;
            AddInputSourcesToContext(trace.TopEvent, keyName);

            if (nvcGetEvent.InputOriginSourceType == InputOriginSourceType.HEADER &&
                trace.TopEvent.TagRanges != null)
            {
                // The filter removes tag ranges from the top event's list in place, e.g. Xss
                // ranges for "Referer".
                _nvcPropagationTagFilter.FilterHeaderTagRanges(keyName, trace.TopEvent.TagRanges.TagRangeList);
            }

            return new TraceUpdatePlan(target, trace);
        }

        /// <summary>
        /// Adds the key name to the current thread's list for the event's source type, at most
        /// once; does nothing for a null key or a missing context.
        /// </summary>
        private void AddInputSourcesToContext(AssessEvent nvcGetEvent, string keyName)
        {
            if (keyName == null)
            {
                return;
            }

            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            var sources = assessContext?.InputSources.GetOrAdd(
                nvcGetEvent.InputOriginSourceType,
                _ => new List<string>());
            if (sources == null)
            {
                return;
            }

            try
            {
                // The lock makes the Contains check and the Add a single step for any other code
                // that locks the same list.
                Monitor.Enter(sources);
                // Add only if the key is not present
                if (!sources.Contains(keyName))
                {
                    sources.Add(keyName);
                }
            }
            finally
            {
                // Ensure that the lock is released.
                if (Monitor.IsEntered(sources))
                {
                    Monitor.Exit(sources);
                }
            }
        }

        private TraceUpdatePlan CreatePlanForHeaderServerVariable(
            AssessEvent nvcGetEvent,
            string keyName,
            AssessTrace trace,
            object target)
        {
            // Example: "HTTP_CONTENT_LENGTH" becomes "CONTENT_LENGTH", which the server-variable
            // filter matches case-insensitively against "Content_Length".
            keyName = keyName.Remove(0, ServerVariableHttpHeaderPrefix.Length);
            nvcGetEvent.InputOriginSourceType = InputOriginSourceType.HEADER;
            nvcGetEvent.InputOriginSourceName = keyName;
            AddInputSourcesToContext(nvcGetEvent, keyName);
            if (nvcGetEvent.TagRanges != null)
            {
                _nvcPropagationTagFilter.FilterServerVariableTagRanges(keyName, nvcGetEvent.TagRanges.TagRangeList);
            }

            return new TraceUpdatePlan(target, trace);
        }
        
    }
}
