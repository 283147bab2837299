/*
 * Turns the values found inside a deserialized object into taint sources. ExecuteSensorEventLogic
 * walks the rule's target object with TypeReflection; when assessment is enabled it creates a
 * source event per string or char-array value through AddSourceForString or AddSourceForCharArray,
 * and adds display data to those that carry an object-graph path. When protection is enabled it
 * hands the same parsed inputs to the protect manager. Both helpers skip values the trace map
 * already holds and register each new value there with AddSourceTrace. The stack trace is stored
 * on the context before the helpers run because both test it against the rule's stack blacklist.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Protect;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;


namespace LanlaTra.Sensors.DataFlow.Source
{
    /// <summary>
    /// Creates source events for the values found in a deserialized model object.
    /// </summary>
    public class CreateSourceEvent_Deserializer : ICreateSourceEvent
    {
        /// <summary>
        /// Supplies the current request that is passed to the protect manager.
        /// </summary>
        private readonly IRequestContext requestContext;
        /// <summary>
        /// Queried on every call for the assess.enable and protect.enable switches.
        /// </summary>
        private readonly IConfig confCache;
        private readonly IProtectManager protectManager;
        /// <summary>
        /// Supplies the stack trace that is captured once per call when there are inputs.
        /// </summary>
        private readonly IStackTraceCache stackTraceCache;

        public CreateSourceEvent_Deserializer(IRequestContext requestContext, IConfig config,
            IProtectManager protectManager, IStackTraceCache stackTraceCache)
        {
            this.requestContext = requestContext;
            this.confCache = config;
            this.protectManager = protectManager;
            this.stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Finds all the the modelObject StringConstants in the modelObject and
        /// adds them to the TraceMap
        /// </summary>
        /// <param name="rule">The source rule</param>
        /// <param name="context">The sensor context</param>
        /// <param name="assessContext">The assess context</param>
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context,
            IAssessContext assessContext)
        {
            var targetObject = context.GetSpecifiedObject(rule.Target);
            Logging.LogVerbose(
                () =>
                    $"SourceActionDeserializer modelObject null:{targetObject == null}, type:{targetObject?.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            // A null target returns null, whereas a non-null target always yields an array, which
            // may be empty.
            if (targetObject == null) return null;

            var model = new TypeReflection(true);
            // Each result carries an input type, a string value or char array, and an optional
            // object-graph path, all read below.
            var results = model.ProcessModelObject(targetObject, true);

            var sourceEvents = new List<AssessEvent>();

            // With assessment off no source events are made and an empty array is returned, but
            // the parsed inputs still reach protection below.
            if (confCache.GetBoolValue("assess.enable"))
            {
                if (results.Count > 0)
                {
                    // Captured once for all inputs and kept on the context; the helpers check it
                    // against the stack blacklist and the char-array snapshot is taken with it.
                    context.StackTrace = stackTraceCache.GetStackTrace();

                    for (int i = 0; i < results.Count; i++)
                    {
                        var input = results[i];
                        if (input.InputType == BodyParsingInputType.String)
                        {
                            var sourceEvent = AddSourceForString(rule, assessContext, ref context, input.Value);
                            if (sourceEvent != null)
                            {
                                AddObjectGraphTrackProps(input, sourceEvent);
                                sourceEvents.Add(sourceEvent);
                            }
                        }
                        else if (input.InputType == BodyParsingInputType.CharArray)
                        {
                            var sourceEvent = AddSourceForCharArray(rule, ref context, input.CharArray, assessContext);
                            if (sourceEvent != null)
                            {
                                AddObjectGraphTrackProps(input, sourceEvent);
                                sourceEvents.Add(sourceEvent);
                            }
                        }
                        else
                        {
                            // Input types other than string and char array are only logged and
                            // produce no event.
                            Logging.LogDebug(() => $"Unhandled body parsing input type:{input.InputType}");
                        }
                    }
                }

                Logging.LogVerbose(
                    () =>
                        $"Finished processing model object for type:{targetObject.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");
            }

            if (confCache.GetBoolValue("protect.enable"))
            {
                // Receives every parsed input, including those the assess branch skipped as
                // already tracked or blacklisted.
                protectManager.OnBodyInputReceived(requestContext.Current, results);
            }

            return sourceEvents.ToArray();
        }

        /// <summary>
        /// Adds a new source event for the aspect.
        /// </summary>
        /// <param name="rule">The source rule that points to this source aspect.</param>
        /// <param name="context">The sensor context</param>
        /// <param name="val">The char array that this source event will expose to TS.</param>
        /// <param name="assessContext">The assess context</param>
        private static AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] val,
            IAssessContext assessContext)
        {
            // Null or empty arrays produce no event.
            if (val == null || val.Length == 0) return null;

            if (assessContext.TraceMap.TryGetValue(val, out _)) return null;

            if (rule.StackBlacklist.Matches(context.StackTrace)) return null;
            // The tag range is built from the last index, Length - 1; a five-character array gives
            // 4.
            var ranges = SourceTraceHelper.CreateTagRanges(rule, val.Length - 1);
            var snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true, false);
            var sourceEvent = AssessEventFactory.CreateForSource(rule, snapshot, assessContext);

            sourceEvent.AddOperationProperty(rule.Operation);

            // Marks the field the rule targets as tracked; a target type outside these three cases
            // leaves every field unmarked.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.Tracked = true;
                    break;
                case DataPointerType.This:
                    sourceEvent.ThisObject.Tracked = true;
                    break;
                case DataPointerType.Parameter:
                    sourceEvent.Args[rule.Target.ParameterIndex].Tracked = true;
                    break;
            }

            // Registering the array here makes a later call with the same key stop at the trace
            // map check above.
            SourceTraceHelper.AddSourceTrace(val, sourceEvent, ranges, assessContext);
            return sourceEvent;
        }

        /// <summary>
        /// Helper method for adding a source event for the passed string value.
        /// </summary>
        /// <param name="rule">The source rule</param>
        /// <param name="assessContext">The assess context</param>
        /// <param name="context">The sensor context</param>
        /// <param name="val">The value that needs to be added as source event</param>
        public static AssessEvent AddSourceForString(SourceRule rule, IAssessContext assessContext,
            ref DataFlowContext context, string val)
        {
            // Null and empty strings are skipped, then strings the intern heuristic matches, then
            // values already in the trace map.
            if (string.IsNullOrEmpty(val)) return null;

            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(val)) return null;

            if (assessContext.TraceMap.TryGetValue(val, out _)) return null;

            if (rule.StackBlacklist.Matches(context.StackTrace)) return null;
            var ranges = SourceTraceHelper.CreateTagRanges(rule, val.Length - 1);
            // String events come from SourceTraceHelper.CreateSourceEvent, not from the explicit
            // snapshot and Tracked marking used for char arrays.
            var sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, val, assessContext);

            // Clears NeedsHashCodeAppended on the field the rule targets; any other target type
            // leaves all fields unchanged.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.This:
                    sourceEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    sourceEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            SourceTraceHelper.AddSourceTrace(val, sourceEvent, ranges, assessContext);
            return sourceEvent;
        }
        /// <summary>
        /// If the input has an object graph path then the object graph data is added to the event
        /// for display.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="sourceEvent"></param>
        private static void AddObjectGraphTrackProps(BodyParsingInput input, AssessEvent sourceEvent)
        {
            // Inputs with no path leave the event unchanged; those with one get a
            // "deserialization" operation and three display properties, and the source is always
            // given as the request body.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sourceEvent.AddOperationProperty("deserialization");
                sourceEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sourceEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sourceEvent.EventProperties["deserializationSource"] = "request body";
            }
        }
    }
}
