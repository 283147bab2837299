/*
 * Turns a deserialized request-body model into source events and hands the same parsed inputs to
 * protection. TypeReflection walks the model object and returns body inputs. When assess is
 * enabled, each string or char-array input becomes a source event carrying deserialization
 * details, and other input types are only logged. When protect is enabled, the full input list
 * goes to the protect manager whether or not assess ran, and both config flags are read on every
 * call.
 */
namespace LanlaTra.Sensors.DataFlow.Source
{
    using System.Collections.Generic;
    using DalteNo.CommonConfig;
    using DalteNo.Policy;
    using DalteNo.Utilities;
    using global::LanlaTra.DataFlow;
    using global::LanlaTra.Model;
    using global::LanlaTra.Model.Trace;
    using LanlaTra.Protect;
    using BodyParsingInput = Sensors.BodyParsing.BodyParsingInput;
    using TypeReflection = Sensors.BodyParsing.TypeReflection;
    using BodyParsingInputType  = Sensors.BodyParsing.BodyParsingInputType;

    /// <summary>
    /// Handles creating the proper source events from a body model object.
    /// </summary>
    public class CreateSourceEvent_Deserializer : ICreateSourceEvent
    {
        /// <summary>
        /// The current request is taken from this context only when inputs are passed to the
        /// protect manager.
        /// </summary>
        private readonly IRequestContext _requestContext;
        private readonly IConfig _config;
        private readonly IProtectManager _protectManager;

        public CreateSourceEvent_Deserializer(
            IRequestContext requestContext,
            IConfig config,
            IProtectManager protectManager)
        {
            this._requestContext = requestContext;
            this._config = config;
            this._protectManager = protectManager;
        }

        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // rule.Target chooses whether the model is the return value, the instance or an
            // argument.
            var modelObject = context.GetSpecifiedObject(rule.Target);
            Logging.Log(LoggingLevel.Trace, () => string.Format("SourceActionDeserializer modelObject null:{0}, type:{1} for method:{2}. (Rule.Target:{3})", modelObject == null, modelObject?.GetType().FullName, rule.MethodSignature, rule.Target));
            if (modelObject == null)
            {
                return null;
            }

            // Reflection runs before either flag is checked, because both the assess and protect
            // branches use its results.
            var typeReflection = new TypeReflection(stopOnFirstString: true);
            var results = typeReflection.ProcessModelObject(modelObject, true);
            
            var sourceEvents = new List<AssessEvent>();
            if (this._config.GetBoolValue("assess.enable"))
            {
                if (results.Count > 0)
                {
                    // pre-compute and cache the stack trace, before coloring in the body input strings with a native stack frame
                    // into the stack trace
                    context.StackTrace = StackTraceCache.GetStackTrace();

                    // Every input is checked against the one stack trace cached in
                    // context.StackTrace, which both helpers compare with the rule's stack
                    // blacklist.
                    for (int i = 0; i < results.Count; i++)
                    {
                        var input = results[i];
                        if (input.InputType == BodyParsingInputType.String)
                        {
                            // A null event means the helper skipped this value, so no
                            // deserialization properties are added.
                            var sensorEvent = AddSourceForString(rule, assessContext, ref context, input.Value);
                            if (sensorEvent != null)
                            {
                                AddDeserializationProperties(input, sensorEvent);

                                sourceEvents.Add(sensorEvent);
                            }
                        }
                        else if (input.InputType == BodyParsingInputType.CharArray)
                        {
                            var sensorEvent = AddSourceForCharArray(rule, ref context, input.CharArray, assessContext);
                            if (sensorEvent != null)
                            {
                                AddDeserializationProperties(input, sensorEvent);

                                sourceEvents.Add(sensorEvent);
                            }
                        }
                        else
                        {
                            // Inputs of other types are logged at debug level and produce no
                            // event.
                            Logging.LogDebug("Unhandled body parsing input type:{0}", input.InputType);
                        }
                    }
                }

                Logging.Log(LoggingLevel.Trace, () =>
                    $"Finished processing model object for type:{modelObject.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");
            }

            if (this._config.GetBoolValue("protect.enable"))
            {
                // Protect receives every parsed input, including those that assess skipped or did
                // not process.
                this._protectManager.OnBodyInputReceived(this._requestContext.Current, results);
            }

            // Unlike the other source creators, this returns an empty array, not null, when no
            // event was made or assess is disabled.
            return sourceEvents.ToArray();
        }

        /// <summary>
        /// Builds the char-array event directly from a snapshot with arguments captured, since
        /// SourceTraceHelper.CreateSourceEvent is used here only for strings. Checks run in order:
        /// null or empty, already traced, then stack blacklist.
        /// </summary>
        private static AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] charArray, IAssessContext assessContext)
        {
            if ((charArray == null) || (charArray.Length == 0))
            {
                return null;
            }

            if (assessContext.TraceMap.TryGetValue(charArray, out _))
            {
                return null;
            }

            if (rule.StackBlacklist.Matches(context.StackTrace))
            {
                return null;
            }

            // The last index is passed, so a four-char array gives 3.
            var tags = SourceTraceHelper.CreateTagRanges(rule, charArray.Length - 1);
            var snapshot = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, captureArgs: true, trackedCheck: false);
            var sensorEvent = AssessEventFactory.CreateForSource(rule, snapshot, assessContext);
            sensorEvent.AddOperationProperty(rule.Operation);
            // Marks as tracked the snapshot slot that rule.Target names; for ARGUMENTS,
            // ParameterIndex selects the entry in Args.
            switch (rule.Target.Type)
            {
                case DataPointerType.RETURN:
                    sensorEvent.ReturnField.Tracked = true;
                    break;

                case DataPointerType.THIS:
                    sensorEvent.ThisObject.Tracked = true;
                    break;

                case DataPointerType.ARGUMENTS:
                    sensorEvent.Args[rule.Target.ParameterIndex].Tracked = true;
                    break;
            }

            SourceTraceHelper.AddSourceTrace(charArray, sensorEvent, tags, assessContext);
            return sensorEvent;
        }

        /// <summary>
        /// Applies the same null, trace and blacklist checks as the char-array path and also skips
        /// strings that match the interned-string heuristic. It then clears NeedsHashCodeAppended
        /// on the slot that rule.Target names.
        /// </summary>
        public static AssessEvent AddSourceForString(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }

            if (IgnoreInternedStringHeuristic.DoesStringMatchInternHeuristic(val))
            {
                return null;
            }

            if (assessContext.TraceMap.TryGetValue(val, out _))
            {
                return null;
            }

            if (rule.StackBlacklist.Matches(context.StackTrace))
            {
                return null;
            }

            // The last index is passed, so "abcd" gives 3.
            var tags = SourceTraceHelper.CreateTagRanges(rule, val.Length - 1);
            var sensorEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, val, assessContext);
            switch (rule.Target.Type)
            {
                case DataPointerType.RETURN:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.THIS:
                    sensorEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.ARGUMENTS:
                    sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            SourceTraceHelper.AddSourceTrace(val, sensorEvent, tags, assessContext);
            return sensorEvent;
        }

        /// <summary>
        /// Adds nothing unless the input has an object-graph path; otherwise it sets the
        /// deserialization operation and three event properties, with the source fixed as the
        /// request body.
        /// </summary>
        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                // deserialization event?
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }
    }
}
