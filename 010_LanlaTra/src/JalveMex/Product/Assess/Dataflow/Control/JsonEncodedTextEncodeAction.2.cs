/*
 * Marks tracked data that flows through a JSON text encoding call as sanitized, unless the call
 * was given a relaxed encoder. The propagation target is not the returned object itself but the
 * string read by reflection from its private "_value" field. The propagator and both sanitizer tag
 * commands share that selector. On every call, a nested tag command chooses between applying the
 * control rule's tags and applying no tags, based on the encoder argument.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Encodings.Web;

using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Extensions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;

using NLog;

namespace JalveMex.Product.Assess.DataFlow.Control
{
    public class JsonEncodedTextEncodeAction : IDataFlowAction
    {
        /// <summary>
        /// This pipeline does the lookup, the event-limit check, trace creation and the trace map
        /// update. Execute only forwards to it.
        /// </summary>
        private readonly PropagatorAction _action;

        public JsonEncodedTextEncodeAction(ControlRule controlRule, IThreadDataContainer threadDataContainer, IPropagationTraceBuilder traceBuilder)
        {
            // The first command carries the rule's sanitizer tags and is used by default. The
            // second has an empty tag list, so with a relaxed encoder the trace is still
            // propagated but gains no encoded tag.
            var sanitizerCommand = new UnsafeJsonEncodedTextEncodeTagCommand(
                new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, controlRule.Tags),
                new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, Array.Empty<EventTag>())
            );

            _action = new PropagatorAction(
                controlRule: controlRule,
                selectTargetDelegate: SelectTargetDelegate,
                preLookupCondition: new IgnoreNullTargetCondition(),
                traceLookup: new NormalTraceLookup(threadDataContainer),
                preCreationCondition: new EventLimitReached(),
                creator: new NormalTraceCreator(controlRule, sanitizerCommand, traceBuilder),
                preUpdateCondition: new AlwaysUpdatePrecondition(),
                traceMapUpdater: new SinglePropagatorTraceMapUpdater(threadDataContainer),
                threadDataContainer: threadDataContainer
            );
        }

        public void Execute(ref DataFlowContext context)
        {
            _action.Execute(ref context);
        }

        /// <summary>
        /// Caches the reflected field per runtime type, including a null result when the field is
        /// absent. Later calls for that type then skip the reflection lookup and the warning.
        /// </summary>
        private readonly ConcurrentDictionary<Type, FieldInfo> _fieldInfoCache = new ConcurrentDictionary<Type, FieldInfo>();
        private object SelectTargetDelegate(ref DataFlowContext context)
        {
            // A null return value yields a null target, which IgnoreNullTargetCondition stops
            // before lookup.
            if (context.ReturnObject is object JsonEncodedText)
            {
                var fieldInfo = _fieldInfoCache.GetOrAdd(JsonEncodedText.GetType(), GetValueField);
                if (fieldInfo is object)
                    return fieldInfo.GetValue(JsonEncodedText);
            }
            return null;
        }

        private static FieldInfo GetValueField(Type x)
        {
            var valueField = x.GetField("_value", BindingFlags.NonPublic | BindingFlags.Instance);
            // A null field makes the selector return null for every value of this type, so nothing
            // propagates for it.
            if (valueField is null)
                Logger.Warn($"Unable to access the private field '_value' on type '{x.FullName}'. This may introduce false negitives.");

            return valueField;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JsonEncodedTextEncodeAction));

        private class UnsafeJsonEncodedTextEncodeTagCommand : ITagCommand
        {
            private readonly ITagCommand _safeTagCommand;
            private readonly ITagCommand _unsafeTagCommand;

            public UnsafeJsonEncodedTextEncodeTagCommand(ITagCommand safeTagCommand, ITagCommand unsafeTagCommand)
            {
                _safeTagCommand = safeTagCommand;
                _unsafeTagCommand = unsafeTagCommand;
            }

            public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
            {
                return GetTagCommand(ref context).Execute(ref context, tracking);
            }

            private ITagCommand GetTagCommand(ref DataFlowContext context)
            {
                // Only a call with exactly two arguments is inspected, with the encoder at index
                // 1. A one-argument call or a null encoder falls through to the tagging command.
                // Example: Encode(text, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) matches the
                // second check below and selects the untagged command.
                if (context.ParamArray.Length == 2)
                {
                    var encoder = context.ParamArray[1];

                    if (encoder is object)
                    {
                        // Matched by full type name, so no compile-time reference to that type is
                        // needed.
                        if (encoder.GetType().FullName == "System.Text.Encodings.Web.UnsafeRelaxedJavaScriptEncoder")
                        {
                            Logger.Trace(() => $"JsonEncodedText.Encode is using the encoder '{encoder.GetType().FullName}' which is considered unsafe. Assuming no encoding is occurring.");
                            return _unsafeTagCommand;
                        }
                        // encoder is typed as object, so == compares references and only that
                        // exact shared instance matches.
                        if (encoder == JavaScriptEncoder.UnsafeRelaxedJsonEscaping)
                        {
                            Logger.Trace(() => $"JsonEncodedText.Encode is using 'JavaScriptEncoder.UnsafeRelaxedJsonEscaping' which is considered unsafe. Assuming no encoding is occurring.");
                            return _unsafeTagCommand;
                        }
                    }
                }

                return _safeTagCommand;
            }
        }
    }
}
