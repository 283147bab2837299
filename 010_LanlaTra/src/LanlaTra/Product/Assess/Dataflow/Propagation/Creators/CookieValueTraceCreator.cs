/*
 * Builds a propagation trace for a cookie value read, then labels the newest event with the cookie
 * name taken from the first call argument and with the source type of the event before it. The
 * name is also recorded, once per source type, in the current assess context's input sources. No
 * plan is returned when the builder yields no trace or fewer than two events.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    /// <summary>
    /// Specialized trace creator for getting cookie values.
    /// </summary>
    public class CookieValueTraceCreator : SingleTargetTraceCreator
    {
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CookieValueTraceCreator(DataflowRule rule, ITagCommand tagCommand, IPropagationTraceBuilder traceBuilder, IThreadDataContainer threadDataContainer)
            : base(rule, tagCommand, traceBuilder)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <inheritdoc />
        public override TraceUpdatePlan Create(ref DataflowContext context, TrackingContext tracking, object target)
        {
            if (TraceBuilder.Create(Rule, ref context, tracking, TagCommand) is { } trace &&
                trace.GetEventsSnapshot() is { Count: >= 2 } prevEvents)
            {
                var cookieValueEvent = trace.TopEvent;
                var cookieName = context.ParamArray[0] as string;
                cookieValueEvent.InputOriginSourceName = cookieName;
                // Count >= 2 guarantees this second-to-last entry exists; the source type is
                // copied from it rather than decided here.
                var previousCookieInput = prevEvents[^2];
                cookieValueEvent.InputOriginSourceType = previousCookieInput.InputOriginSourceType;

                if (_threadDataContainer.ThreadData.AssessContext?.InputSources
                    .GetOrAdd(cookieValueEvent.InputOriginSourceType, type => new List<string>()) is { } cookieList)
                {
                    // The list is reached through the shared context, so it is locked while
                    // checked and appended, which keeps each name in it at most once.
                    lock (cookieList)
                    {
                        if (!cookieList.Contains(cookieName))
                        {
                            cookieList.Add(cookieName);
                        }
                    }
                }
                return new TraceUpdatePlan(target, trace);
            }

            return null;
        }
    }
}
