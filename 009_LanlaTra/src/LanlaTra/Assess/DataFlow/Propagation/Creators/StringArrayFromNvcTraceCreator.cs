using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// String array from NVC propagator rule
    /// </summary>
    public class StringArrayFromNvcTraceCreator : BaseTraceCreator
    {
        /// <summary>
        /// NVC Index regex
        /// </summary>
        private static readonly Regex IndexWithOnlyNumbers = new Regex(
            "^[0-9]+$",
            RegexOptions.Compiled);
        
        /// <summary>
        /// indicates whether the NVC keys index type is a string
        /// </summary>
        private readonly bool NVCIndexTypeIsString;

        /// <summary>
        /// indicates whether the NVC keys index type is an int
        /// </summary>
        private readonly bool NVCIndexTypeIsInt;

        /// <summary>
        /// Stack trace cache
        /// </summary>
        private readonly IStackTraceCache StackTraceCache;

        /// <summary>
        /// String array from NVC trace creator constructor
        ///
        /// Can only have one generic type parameter, indexType, which is the type of the indexer. Only string and int
        /// indexers supported.
        /// The indexType must be set to fullname of the type.
        /// </summary>
        /// <param name="rule">Propagator rule</param>
        /// <param name="assessContext">Assess context</param>
        /// <param name="config">Configuration manager</param>
        /// <param name="snapshotCreator">Snapshot creator</param>
        /// <param name="stackTraceCache">Stack trace cache</param>
        /// <param name="indexType">Type of the index</param>
        public StringArrayFromNvcTraceCreator(
            DataFlowRule rule,
            IAssessContext assessContext,
            IConfiguration config,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache,
            string indexType) : base(rule, assessContext, config, snapshotCreator)
        {
            // The index type must be the full type name. Any other name leaves both flags false,
            // and the key then resolves to null.
            NVCIndexTypeIsString = indexType == "System.String";
            NVCIndexTypeIsInt = indexType == "System.Int32";
            StackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Creates a trace for each string in the target trace.
        /// 
        /// Skips strings that are numeric, except for server variables.
        ///
        /// Creates trace for each tainted string and removes CROSS_SITE taint for headers other than Referer.
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <param name="tracking">Tracking context</param>
        /// <param name="target">Target of the trace</param>
        /// <returns>Trace update plan</returns>
        public override TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            // Nothing is propagated unless the collection itself has a trace with tags.
            var trace = tracking.GetTraceForThis();
            
            if (trace == null)
            {
                return null;
            }
            
            AssessEvent priorEvent = trace.TopEvent;
            
            if (priorEvent == null)
            {
                return null;
            }
            
            TagRanges priorTags = priorEvent.TagRanges;
            
            if (!priorTags.HasTags())
            {
                return null;
            }
            
            // Only string array results are handled. Any other target yields no plan.
            var strings = target as string[];
            
            if (strings == null)
            {
                return null;
            }
            
            var inputSourceType = priorEvent.InputOriginSourceType;
            // The collection and the call arguments are captured once and shared by every
            // per-string event built in the loop.
            var port = SnapshotCreator.CreateObject(context.ThisObject, Rule.SigInfo.ClassType);
            port.Tracked = true;
            var portSnapshot = SnapshotCreator.CreateArgs(context.ParamArray, Rule.SigInfo.ParameterTypes);
            
            // The key and the Referer decision are the same for every string, so both are computed
            // before the loop.
            string inputSourceName = GetKey(context);
            var isRefererHeader = IsRefererHeader(inputSourceType, inputSourceName);
            var tagRanges = priorEvent.TagRanges.TagRangeList;
            TraceUpdatePlan traceUpdatePlan = new TraceUpdatePlan();

            for (int i = 0; i < strings.Length; ++i)
            {
                var str = strings[i];
                
                // Empty strings are skipped. Purely numeric strings such as "42" are also skipped,
                // except when the source is a server variable.
                if (string.IsNullOrEmpty(str) || (inputSourceType != InputOriginSourceType.SERVER_VARIABLE && IndexWithOnlyNumbers.IsMatch(str)))
                {
                    continue;
                }

                // Each string gets every prior tag across its whole length, rather than the
                // original offsets.
                var tags = GetTags(str, tagRanges, isRefererHeader);
            
                var portMethodSnapshot = CaptureSnapshot(context, str, port, portSnapshot);
                var evt = CreateAssessEvent(tracking, portMethodSnapshot, tags, inputSourceType, inputSourceName);
                var returnWithTags = new AssessTrace(tracking.PreviousTraces, evt);
            
                // Each non-skipped string gets its own trace in the plan, keyed by that string.
                traceUpdatePlan.AddTrace(str, returnWithTags);
            }

            return traceUpdatePlan;
        }
        
        /// <summary>
        /// Creates assess event
        /// </summary>
        /// <param name="tracking">Tracking context</param>
        /// <param name="portSnapshot">Port snapshot</param>
        /// <param name="tags">Tags</param>
        /// <param name="inputSourceType">The InputOriginSourceType</param>
        /// <param name="inputSourceName">The InputOriginSourceName on the event</param>
        /// <returns>Assess event</returns>
        private AssessEvent CreateAssessEvent(
            TrackingContext tracking,
            MethodSnapshot portSnapshot,
            TagRanges tags,
            InputOriginSourceType inputSourceType,
            string inputSourceName)
        {
            AssessEvent evt = new AssessEvent(portSnapshot, AssessContext.GetNewEventId(), tracking.PreviousTraces, Rule)
            {
                TagRanges = tags,
                InputOriginSourceType = inputSourceType,
                InputOriginSourceName = inputSourceName
            };

            evt.AddOperationProperty(Rule.Operation);
            
            return evt;
        }

        /// <summary>
        /// Captures the method call snapshot
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <param name="str">Key that is tainted</param>
        /// <param name="port">Port of the call</param>
        /// <param name="parameters">Parameters of the call</param>
        /// <returns>Method snapshot</returns>
        private MethodSnapshot CaptureSnapshot(DataFlowContext context, string str, SensorClrObject port, SensorClrObject[] parameters)
        {
            // The outbound value of each snapshot is the single string being traced, not the whole
            // array.
            var outboundValue = SnapshotCreator.CreateObject(str, null);

            return new MethodSnapshot(
                port,
                parameters,
                outboundValue,
                context.TimeUtcTicks,
                _shouldCaptureStackTraces ? context.GetStackTrace(StackTraceCache) : null
            );
        }

        /// <summary>
        /// Gets the tags to be associated with the key
        /// </summary>
        /// <param name="key">The key string to be tainted</param>
        /// <param name="tagRangeList">The tag ranges</param>
        /// <param name="isRefererHeader">True if the header is Referer, false otherwise</param>
        /// <returns>Tag ranges for key</returns>
        private TagRanges GetTags(string key, List<TagRange> tagRangeList, bool isRefererHeader)
        {
            var tags = new TagRanges();
            // This is an inclusive end index, so a key of length 5 gets tags spanning 0 to 4.
            int end = key.Length - 1;
            // Each tag is applied over the whole key, unless it is skippable.
            for (int tagIdx = 0; tagIdx < tagRangeList.Count; ++tagIdx)
            {
                var tag = tagRangeList[tagIdx].Tag;

                if (IsSkippable(tag, isRefererHeader))
                {
                    continue;
                }

                tags.AddTagRange(0, end, tag);
            }

            return tags;
        }

        /// <summary>
        /// Gets the NVC key that is tainted. For String indexers (NVCIndexTypeIsString) the arg is returned. For int indexers the
        /// arg is an int index, and the key at that index is retrieved from the context.ThisObject's Keys.
        /// </summary>
        /// <param name="context">Data flow context</param>
        /// <returns>The NVC key, or null if the index type is not supported</returns>
        private string GetKey(DataFlowContext context)
        {
            string key = null;

            if (NVCIndexTypeIsString)
            {
                key = context.ParamArray[0] as string;
            }
            else if (NVCIndexTypeIsInt)
            {
                // For an int indexer the argument is a position, and it is mapped to the key name
                // at that position in the collection.
                int i = Convert.ToInt32(context.ParamArray[0]);
                key = ((System.Collections.Specialized.NameValueCollection)context.ThisObject).Keys[i];
            }

            return key;
        }

        /// <summary>
        /// Returns true if the header is a Referer
        /// </summary>
        /// <param name="priorEventType">The InputOriginSourceType for the target</param>
        /// <param name="priorEventName">The InputOriginSourceName for the target</param>
        /// <returns>True if the header is a Referer; otherwise false.</returns>
        private bool IsRefererHeader(InputOriginSourceType priorEventType, string priorEventName)
        {
            // Any source that is not a header counts as Referer here. This way only non-Referer
            // headers lose CROSS_SITE.
            return priorEventType != InputOriginSourceType.HEADER || string.Equals(priorEventName, "Referer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if this tag should be ignored
        /// </summary>
        /// <param name="tag">Current tag being evaluated</param>
        /// <param name="isRefererHeader">True if it's a Referer header, otherwise false</param>
        /// <returns>True if tag should be ignored</returns>
        private bool IsSkippable(string tag, bool isRefererHeader)
        {
            // Only CROSS_SITE is ever skipped, and only for headers other than Referer.
            return tag == "CROSS_SITE" && !isRefererHeader;
        }
    }
}
