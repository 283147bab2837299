/*
 * Turns a deserialized model object into data-flow source events. When assess is enabled and the
 * inserter agrees, TypeReflection walks the object and returns a list of inputs. Each string or
 * char-array input is built into an event by SourceEventBuilder and registered with the inserter,
 * and inputs with an object graph path get deserialization properties. For GET requests, events
 * whose origin is the body are then relabeled as query string. A config listener keeps the enable
 * flag current, and Dispose unsubscribes it and disposes the TypeReflection this instance owns.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Instrumentation.Policy.DataFlow.Sinks;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.BodyParsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("DeserializerSourceStrategy");
        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        /// <summary>
        /// Not readonly because OnConfigChanged rewrites it after construction.
        /// </summary>
        private bool _isAssessEnabled;
        private readonly TypeReflection _typeReflection;

        public DeserializerSourceStrategy(IThreadDataContainer threadDataContainer,
            IConfiguration config,
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter,
            IPropAndFieldInfoCache propAndFieldInfoCache)
        {
            _threadDataContainer = threadDataContainer;
            _config = config;
            // Stays subscribed until Dispose removes the handler.
            _config.ConfigChanged += OnConfigChanged;
            _isAssessEnabled = _config.GetBoolValue("assess.enable");
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys are ignored, so the flag is re-read only when "assess.enable"
            // is among the changed keys.
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logger.Trace(() => $"Model Object Type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            // Checked before the reflection walk, so no work is done when assess is disabled or
            // the inserter declines.
            if (!_isAssessEnabled || !_assessContextInserter.ShouldCreateSourceEvent())
            {
                return;
            }

            // Each result carries its input type, a string value or char array, an optional object
            // graph path and the original object.
            var results = _typeReflection.ProcessModelObject(target, true, "input", false);

            var sourceEvents = new List<AssessEvent>();
            for (int i = 0; i < results.Count; i++)
            {
                var input = results[i];

                AssessEvent sensorEvent = null;

                switch (input.InputType)
                {
                    case BodyParsingInputType.String:
                        sensorEvent = AddSourceForString(rule, ref context, input.Value);
                        break;
                    case BodyParsingInputType.CharArray:
                        sensorEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
                        break; 
                    // Other input types are only logged and produce no event.
                    default:
                        Logger.Debug(() => $"Unhandled body parsing input Type:{input.InputType}");
                        break;
                }

                // A null event means the builder rejected the input (empty, intern-heuristic match
                // or already tracked), so it is neither decorated nor collected.
                if (sensorEvent != null)
                {
                    AddDeserializationProperties(input, sensorEvent);
                    sourceEvents.Add(sensorEvent);
                }
            }
            Logger.Trace(() => $"Finished processing Model Object for Type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");
            // Only the events created in this call are relabeled.
            AdjustSourcesForGetRequests(sourceEvents);
        }

        private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] charArray)
        {
            var sensorEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);

            if (sensorEvent == null) return null;
            
            _assessContextInserter.AddSource(charArray, sensorEvent);

            return sensorEvent;
        }

        /// <summary>
        /// Unlike the char-array path, string events also clear NeedsHashCodeAppended on the rule's
        /// target slot. Returns null, without registering anything, when the builder returns null.
        /// </summary>
        public AssessEvent AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);

            if (sensorEvent == null) return null;
            
            // this rule is deserialization of a raw json string, 
            // therefore we will not append the hashcode for this rule
            // since all subsequent output will use the json string
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    sensorEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }
            // The string value is registered with the event only after the slot flag is set.
            _assessContextInserter.AddSource(val, sensorEvent);
            

            return sensorEvent;
        }

        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            // Inputs without an object graph path keep a plain source event with no
            // deserialization properties.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                // This stays "request body" even if AdjustSourcesForGetRequests later relabels the
                // event's origin as query string.
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            // No request data on the thread means no events are changed.
            RequestData request = _threadDataContainer.ThreadData.Request;

            // The comparison is ordinal and case-sensitive, so only the exact method string "GET"
            // triggers relabeling.
            if (request == null || request.Method != "GET")
            {
                return;
            }

            for (int i = 0; i < sourceEvents.Count; i++)
            {
                var result = sourceEvents[i];
                if (result.InputOriginSourceType == InputOriginSourceType.BODY)
                {
                    result.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;
                    // The name is cleared so the relabeled event carries no name from the body
                    // origin.
                    result.InputOriginSourceName = null;
                }
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
            _typeReflection?.Dispose();
        }
    }
}
