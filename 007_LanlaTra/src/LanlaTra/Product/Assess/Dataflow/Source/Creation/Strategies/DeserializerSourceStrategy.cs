/*
 * Turns an object produced by a deserializer into tracked sources. When assess is enabled and the
 * inserter accepts new sources, it reflects over the object and builds a string or char-array
 * source event for each input found, registering each with the context inserter. Each built event
 * gets deserialization details, and on GET requests body-typed origins become query string. The
 * assess.enable flag is cached in a field and refreshed from config change notifications until
 * Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Shared.BodyParsing;
using NLog;
using LanlaTra.Model.EventCapture;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    /// <summary>
    /// Strategy to create a source from a deserializer
    /// </summary>
    public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
    {

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        private bool _isAssessEnabled;
        private readonly TypeReflection _typeReflection;
        private static readonly ILogger Logger = NLogManager.CreateLogger("DeserializerSourceStrategy");

        /// <summary>
        /// Constructor for <see cref="DeserializerSourceStrategy"/>
        /// </summary>
        /// <param name="threadDataContainer">Instance of <see cref="IThreadDataContainer"/> that holds thread-based data</param>
        public DeserializerSourceStrategy(IThreadDataContainer threadDataContainer, IConfiguration config, SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter, IPropAndFieldInfoCache propAndFieldInfoCache)
        {
                _threadDataContainer = threadDataContainer;
                _config = config;
                // Subscribed here and removed in Dispose; the handler re-reads the flag only when
                // assess.enable is among the changed keys, so Execute checks a field instead of
                // the config.
                _config.ConfigChanged += OnConfigChanged;
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
                _eventBuilder = eventBuilder;
                _typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);
                _assessContextInserter = assessContextInserter;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            Logger.Trace(() => $"Model Object Type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            // When either check fails the target is not reflected over at all and no events are
            // built.
            if (!_isAssessEnabled || !_assessContextInserter.ShouldCreateSourceEvent())
            {
                return;
            }

            var results = _typeReflection.ProcessModelObject(target, true, "input", false);

            if (results.Count > 0)
            {
                var sourceEvents = new List<AssessEvent>();

                for (var i = 0; i < results.Count; i++)
                {
                    var input = results[i];
                    AssessEvent sourceEvent = null;
                    var inputType = input.InputType;
                    // Only string and char-array inputs produce events; any other input type is
                    // logged and skipped.
                    switch (inputType)
                    {
                        case BodyParsingInputType.String:
                            sourceEvent = AddSourceForString(rule, ref context, input.Value);
                            break;
                        case BodyParsingInputType.CharArray:
                            sourceEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
                            break;
                        default:
                            Logger.Debug(() => $"Unhandled body parsing input Type:{input.InputType}");
                            break;
                    }
                    // Builders return null for empty, already-tracked or (for strings) interned
                    // values, so sourceEvents can be shorter than results.
                    if (sourceEvent != null)
                    {
                        AddDeserializationProperties(input, sourceEvent);
                        sourceEvents.Add(sourceEvent);
                    }
                }

                Logger.Trace(() => $"Finished processing Model Object for Type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");

                // Runs once after every input is handled, so the GET correction sees the whole
                // batch.
                AdjustSourcesForGetRequests(sourceEvents);
            }
        }
        private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataflowContext context, char[] charArray)
        {
            var sourceEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);
            if (sourceEvent == null)
            {
                return null;
            }

            _assessContextInserter.AddSource(charArray, sourceEvent);
            return sourceEvent;
        }

        public AssessEvent AddSourceForString(SourceRule rule, ref DataflowContext context, string val)
        {
            var returnEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (returnEvent == null)
            {
                return null;
            }
            // Only the field named by the rule's target has its hash-code flag cleared; other
            // target types leave every flag as built.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    returnEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    returnEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    returnEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }
            _assessContextInserter.AddSource(val, returnEvent);
            return returnEvent;
        }

        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            // Inputs with no object graph path get nothing; others gain the "deserialization"
            // operation, the path, the original object and a fixed "request body" label.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        /// <summary>
        /// all request bodies will show "body" as input source, however for get requests
        /// this is wrong. We update the input source names accordingly.
        /// </summary>
        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            var request = _threadDataContainer.ThreadData.Request;
            // A null request also returns here, since null is not equal to "GET"; the comparison
            // is exact, so "get" does not match.
            if (request?.Method != "GET")
            {
                return;
            }

            for (var i = 0; i < sourceEvents.Count; i++)
            {
                var sourceEvent = sourceEvents[i];
                switch (sourceEvent.InputOriginSourceType)
                {
                    // Example: on a GET, a BODY source becomes QUERYSTRING with its name cleared,
                    // while other origin types stay unchanged.
                    case InputOriginSourceType.BODY:
                        sourceEvent.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;
                        sourceEvent.InputOriginSourceName = null;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Unhooks the config handler so the configuration stops calling this instance, then
        /// disposes the TypeReflection created in the constructor.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
            _typeReflection?.Dispose();
        }
    }
}
