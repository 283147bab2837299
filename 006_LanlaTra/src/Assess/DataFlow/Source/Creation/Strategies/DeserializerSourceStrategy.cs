using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Protect;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Creates a source based on the .Net objects used for serializing/deserializing Http request bodies.
    ///
    /// This class also interfaces with the ProtectManager in the event that we need to account for the serialized objects.
    /// </summary>
    public class DeserializerSourceStrategy : ISourceStrategy
    {
        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        private readonly IProtectManager _protectManager;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;
        /// <summary>
        /// These flags are refreshed by OnConfigChanged, so they follow runtime config changes
        /// without rebuilding the strategy.
        /// </summary>
        private bool _isAssessEnabled;
        private bool _isProtectEnabled;

        public DeserializerSourceStrategy(
            IRequestContext requestContext,
            IConfiguration config,
            IProtectManager protectManager,
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            _requestContext = requestContext;
            _config = config;
            _protectManager = protectManager;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            _isAssessEnabled = config.GetBoolValue("assess.enable");
            _isProtectEnabled = config.GetBoolValue("protect.enable");

            // config has been added as a param in the constructor to make testing easier
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }

            if (e.ChangedValueKeys.Contains("protect.enable"))
            {
                _isProtectEnabled = _config.GetBoolValue("protect.enable");
            }
        }

        /// <summary>
        /// Responsible for parsing the body of an object being (de)deserialized ie: Json.Serialize(systemthatproxiesrequests)
        ///
        /// The SourceStrategy uses the event builder to create a sensor event, which is then added as a source to the AssessContext 
        /// 
        /// If this is the .Net Json Serialization, we attempt to find any Http Request Body input that corresponds to the successfully deserialized object.
        /// If found, then the objectgraph path as well as the deserialized object is provided to protect.
        ///
        /// The input source type is adjusted for GET requests to be JSON body.
        /// 
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="context"></param>
        /// <param name="target"></param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logging.LogVerbose(() => $"DeserializerSourceEventFactory modelObject type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target.ToString()})");

            // Body inputs are extracted once and shared. Protect gets the full result list even
            // when assess is off.
            var typeReflection = new TypeReflection(true);
            var results = typeReflection.ProcessModelObject(target, true);
            var sourceEvents = new List<AssessEvent>();
            if (_isAssessEnabled)
            {
                if (results.Count > 0)
                {
                    for (var i = 0; i < results.Count; i++)
                    {
                        var input = results[i];
                        AssessEvent sensorEvent;
                        // Only string and char[] inputs become sources. Other input types are only
                        // logged.
                        if (input.InputType == BodyParsingInputType.String)
                        {
                            sensorEvent = AddSourceForString(rule, ref context, input.Value);
                            if (sensorEvent != null)
                            {
                                AddDeserializationProperties(input, sensorEvent);
                                sourceEvents.Add(sensorEvent);
                            }
                        }
                        else if (input.InputType == BodyParsingInputType.CharArray)
                        {
                            sensorEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
                            if (sensorEvent != null)
                            {
                                AddDeserializationProperties(input, sensorEvent);
                                sourceEvents.Add(sensorEvent);
                            }
                        }
                        else
                        {
                            Logging.LogDebug(() => $"Unhandled body parsing input type:{input.InputType}");
                        }
                    }
                }

                Logging.LogVerbose(() => $"Finished processing model object for type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");

                // Runs only after all events exist, so the GET relabeling covers every source from
                // this call.
                AdjustSourcesForGetRequests(sourceEvents);
            }

            if(_isProtectEnabled)
            {
                 // Request context is read at call time. This runs independently of the assess
                 // branch.
                 _protectManager.OnBodyInputReceived(_requestContext.Current, results); 
            }
        }

        private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] charArray)
        {
            var sensorEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);
            if (sensorEvent == null)
            {
                return null;
            }
            _assessContextInserter.AddSource(charArray, sensorEvent);
            return sensorEvent;
        }

        /// <summary>
        /// The value is a fresh deserialized string, so no hash code is appended to it.
        /// </summary>
        public AssessEvent AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (sensorEvent == null)
            {
                return null;
            }
            switch (rule.Target.Type)
            {
                case DataPointerType.ReturnValue:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.This:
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
            // Deserialization details are added only when an object graph path exists.
            if(!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            var request = _requestContext.Current;
            if (request == null)
            {
                return;
            }

            // for GET requests, some user apps deserialize any query string value as JSON
            if (request.Method != "GET")
            {
                return;
            }
            
            for (var i = 0; i < sourceEvents.Count; i++)
            {
                var sensorEvent = sourceEvents[i];
                if (sensorEvent.InputOriginSourceType == InputOriginSourceType.PostParameter)
                {
                    sensorEvent.InputOriginSourceType = InputOriginSourceType.JsonProperty;
                    sensorEvent.InputOriginSourceName = null;
                }
            }
        }

    }
}
