/*
 * Turns a deserialized model object into dataflow source events. Execute walks the object with the
 * TypeReflection helper, builds a string or char-array source event for each input it yields, tags
 * each event with its object-graph path, and registers each value with the assess context. When
 * the current request is a GET, body-typed events created in that call are relabelled as
 * query-string sources. The assess.enable setting is read at construction and refreshed through a
 * ConfigChanged subscription, which Dispose removes before disposing the reflection helper.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DeserializerSourceStrategy");

        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;

        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;
        /// <summary>
        /// Not readonly because OnConfigChanged rewrites it after construction; Execute checks it
        /// on every call and does nothing while it is false.
        /// </summary>
        private bool _isAssessEnabled;

        private readonly TypeReflection _typeReflection;

        public DeserializerSourceStrategy(IRequestContext requestContext, IConfiguration config, SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter, IPropAndFieldInfoCache propAndFieldInfoCache)
        {
            _requestContext = requestContext;
            _config = config;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _isAssessEnabled = _config.GetBoolValue("assess.enable");
            // Owned by this instance and released in Dispose.
            _typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);

            // The subscription keeps _isAssessEnabled current, and the configuration holds a
            // reference to this instance until Dispose unsubscribes.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to assess.enable triggers a reread; changes to other keys leave the
            // cached flag as it is.
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logger.Trace(() => $"DeserializerSourceEventFactory modelObject type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            if (!_isAssessEnabled)
            {
                return;
            }

            // Each result carries an input type, either a Value or a CharArray, and the graph path
            // and original object that AddDeserializationProperties copies onto the event.
            var results = _typeReflection.ProcessModelObject(target, true, false);
            var sourceEvents = new List<AssessEvent>();

            foreach (var input in results)
            {
                AssessEvent sensorEvent = null;
                switch (input.InputType)
                {
                    // A null event means the builder produced nothing for this value, so it is
                    // neither collected nor tagged.
                    case BodyParsingInputType.String:
                        sensorEvent = AddSourceForString(rule, ref context, input.Value);
                        if (sensorEvent != null)
                        {
                            sourceEvents.Add(sensorEvent);
                            AddDeserializationProperties(input, sensorEvent);
                        }
                        break;

                    case BodyParsingInputType.CharArray:
                        sensorEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
                        if (sensorEvent != null)
                        {
                            AddDeserializationProperties(input, sensorEvent);
                            sourceEvents.Add(sensorEvent);
                        }
                        break;

                    // Any other input type is logged and dropped without producing an event.
                    default:
                        Logger.Debug(() => $"Unhandled body parsing input type:{input.InputType}");
                        break;
                }
            }

            Logger.Trace(() =>
                $"Finished processing model object for type:{target.GetType().FullName} with {results.Count} " +
                $"inputs found and created {sourceEvents.Count} source events.");

            // Only the events created in this call are adjusted, so sources registered earlier are
            // untouched.
            AdjustSourcesForGetRequests(sourceEvents);
        }

        private AssessEvent AddSourceForCharArray(SourceRule rule,
            ref DataFlowContext context,
            char[] charArray)
        {
            var sensorEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context, 0);
            if (sensorEvent == null)
            {
                return null;
            }

            // The event is recorded against the array instance itself, so tracking follows that
            // reference rather than its contents.
            _assessContextInserter.AddSource(charArray, sensorEvent);
            return sensorEvent;
        }

        /// <summary>
        /// Public, unlike the char-array variant. After the builder creates the event, the data
        /// pointer named by the rule's target has NeedsHashCodeAppended cleared, and then the
        /// string is registered as a source.
        /// </summary>
        public AssessEvent AddSourceForString(SourceRule rule,
            ref DataFlowContext context,
            string val)
        {
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context, 0);
            if (sensorEvent == null)
            {
                return null;
            }

            // need to modify assess propagation in this scenario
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

            _assessContextInserter.AddSource(val, sensorEvent);
            return sensorEvent;
        }

        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            // Inputs with a null or empty ObjectGraphPath get no deserialization properties.
            // Otherwise four entries are written, replacing any values already stored under the
            // same keys.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        // when the request's METHOD is "GET", all body sources are changed to type "QUERY_STRING" without a source name.
        // there's nothing in the original data telling us this type was a POST vs Get, so we check the request context.
        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            var request = _requestContext.Current;
            // With no current request there is nothing to check, so the events keep their types.
            if (request == null)
            {
                return;
            }

            var method = request.Method;
            // String inequality is ordinal and case-sensitive, so only exactly "GET" triggers the
            // rewrite.
            if (method != "GET")
            {
                return;
            }

            for(int i = 0; i < sourceEvents.Count; i++)
            {
                var source = sourceEvents[i];
                // Events with any other origin type are left as they are.
                if (source.InputOriginSourceType != Common.TeamServerMessages.Finding.Event.InputOriginSourceType.BODY)
                {
                    continue;
                }

                source.InputOriginSourceType = Common.TeamServerMessages.Finding.Event.InputOriginSourceType.QUERYSTRING;
                source.InputOriginSourceName = null;
            }
        }

        public void Dispose()
        {
            // Unsubscribing first means the configuration no longer references this instance. The
            // null-conditional call then lets Dispose complete even when the helper is null.
            _config.ConfigChanged -= OnConfigChanged;
            _typeReflection?.Dispose();
        }
    }
}
