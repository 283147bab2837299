/*
 * Tracks data through a call whose return object keeps its text in a private _value field, which
 * the log text ties to JsonEncodedText.Encode. The target handed to propagation is that field's
 * value, read by reflection and cached per type. A tag command picked on each call decides whether
 * the control rule's tags are applied. Calls whose second argument is the relaxed escaping encoder
 * get an empty tag list, so the returned text is tracked as not encoded. All other calls get the
 * rule's tags.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Encodings.Web;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;

namespace JalveMex.Assess.DataFlow.Control
{
    public class JsonEncodedTextEncodeAction : IDataFlowAction
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("JsonEncodedTextEncodeAction");

        private readonly PropagatorAction _action;

        /// <summary>
        /// Maps each return object type to its _value field. A type without the field is cached as
        /// null, so the reflection lookup and its warning normally run once per type, not once per
        /// call; GetOrAdd may still run the factory more than once under contention.
        /// </summary>
        private readonly ConcurrentDictionary<Type, FieldInfo> _fieldInfoCache = new ConcurrentDictionary<Type, FieldInfo>();

        public JsonEncodedTextEncodeAction(ControlRule controlRule, IAssessContext assessContext, IPropagationTraceBuilder traceBuilder)
        {
            // Both sanitizer commands share the rule's sources and the same target selector. They
            // differ only in the tags they apply: the rule's own tags, or none.
            var tagCommand = new UnsafeJsonEncodedTextEncodeTagCommand(
                new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, controlRule.Tags),
                new SanitizerTagCommand(controlRule.Sources, SelectTargetDelegate, Array.Empty<string>()));
            // SelectTargetDelegate feeds both the propagator and the tag commands, so propagation
            // and tagging act on the extracted string, not on the wrapper object.
            _action = new PropagatorAction(
                    controlRule,
                    SelectTargetDelegate,
                    new IgnoreNullTargetCondition(),
                    new NormalTraceLookup(assessContext),
                    new EventLimitReached(),
                    new NormalTraceCreator(controlRule, tagCommand, traceBuilder),
                    new AlwaysUpdatePrecondition(),
                    new SinglePropagatorTraceMapUpdater(assessContext),
                    assessContext
                );
        }

        public void Execute(ref DataFlowContext context)
        {
            _action.Execute(ref context);
        }

        /// <summary>
        /// Gets its result from the call's return object. It returns null when the return object is
        /// null or when its type has no _value instance field; otherwise it returns that field's
        /// current value.
        /// </summary>
        private object SelectTargetDelegate(ref DataFlowContext context)
        {
            var target = context.ReturnObject;

            if (target == null)
            {
                return null;
            }

            var currentType = target.GetType();
            var fieldInfo = _fieldInfoCache.GetOrAdd(currentType, GetValueField);

            if (fieldInfo != null)
            {
                return fieldInfo.GetValue(target);
            }

            return null;
        }

        private static FieldInfo GetValueField(Type x)
        {
            var fieldInfo = x.GetField("_value", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                Logger.Warn($"Unable to access the private field '_value' on type '{x.FullName}'. This may introduce false negitives.");
            }

            return fieldInfo;
        }

        /// <summary>
        /// On each call, inspects the encoder argument to choose between the two sanitizer
        /// commands, then runs the chosen one with the same context and tracking.
        /// </summary>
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
                // Only a two-argument call carries an encoder, in the second slot. A one-argument
                // call, or a null second argument, falls through to the command that applies the
                // rule's tags.
                if (context.ParamArray.Length == 2 && context.ParamArray[1] is {} encoder)
                {   
                    // The relaxed encoder type is matched by comparing its full name as a string.
                    if (encoder.GetType().FullName == "System.Text.Encodings.Web.UnsafeRelaxedJavaScriptEncoder")
                    {
                        Logger.Trace(() => "JsonEncodedText.Encode is using the encoder '" + encoder.GetType().FullName +
                                           "' which is considered unsafe. Assuming no encoding is occurring.");
                        return _unsafeTagCommand;
                    }

                    // Because encoder is typed object here, == is reference equality. Only the
                    // shared UnsafeRelaxedJsonEscaping instance matches, not some other instance
                    // of the same type.
                    if (encoder == JavaScriptEncoder.UnsafeRelaxedJsonEscaping)
                    {
                        Logger.Trace(() => "JsonEncodedText.Encode is using " +
                                           "'JavaScriptEncoder.UnsafeRelaxedJsonEscaping' which is considered unsafe." +
                                           " Assuming no encoding is occurring.");
                        return _unsafeTagCommand;
                    }
                }

                return _safeTagCommand;
            }

        }
    }
}
