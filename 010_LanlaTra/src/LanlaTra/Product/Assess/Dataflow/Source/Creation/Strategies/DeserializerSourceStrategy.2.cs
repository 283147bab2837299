using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTra.Product.Shared.DataFlow.Source;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// Handles the creation of source events for a model object that was deserialized from the request body.
    /// The model object type is parsed based on a set of strategies and an event is created for any strings or char[]
    /// that are encountered in the parsing.  The source event info is appended with deserialization information to identify
    /// that the value came from a body payload.
    /// </summary>
    public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
    {
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(DeserializerSourceStrategy));

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly SourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
#nullable enable
        private readonly TypeReflection _typeReflection;
#nullable disable
        private bool _isAssessEnabled;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="threadDataContainer"><see cref="IThreadDataContainer"/></param>
        /// <param name="config"><see cref="IConfiguration"/></param>
        /// <param name="eventBuilder"><see cref="SourceEventBuilder"/></param>
        /// <param name="propAndFieldInfoCache"><see cref="IPropAndFieldInfoCache"/></param>
        public DeserializerSourceStrategy(IThreadDataContainer threadDataContainer, IConfiguration config,
            SourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter,
            IPropAndFieldInfoCache propAndFieldInfoCache)
        {
            _threadDataContainer = threadDataContainer;
            _config = config;
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
            // The flag is cached here and refreshed only by OnConfigChanged, so Execute reads a
            // field rather than querying configuration on every call.
            _isAssessEnabled = _config.GetBoolValue("assess.enable");
            // This subscription keeps the instance reachable from the configuration object until
            // Dispose removes it.
            _config.ConfigChanged += OnConfigChanged;
            _typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other configuration changes are ignored; only a change to "assess.enable" re-reads
            // the flag.
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }
        }

        /// <summary>
        /// Executes the source strategies for the model object, the creation of source events for any strings or char[] with 
        /// deserialization info applied to the source event.
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="target">The model object to parse</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            Logger.Trace(() => $"Model Object Type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");
            // Both checks run before any reflection over the model object, so a disabled agent or
            // a declined context never walks the object graph.
            if (_isAssessEnabled && _assessContextInserter.ShouldCreateSourceEvent())
            {
                // Each result carries the value, its kind and, for nested members, an object graph
                // path rooted at "input".
                List<BodyParsingInput> results = _typeReflection.ProcessModelObject(target, true, "input", false);
                var sourceEvents = new List<AssessEvent>();
                for (var i = 0; i < results.Count; i++)
                {
                    var input = results[i];
                    AssessEvent sourceEvent = null;
                    BodyParsingInputType inputType = input.InputType;
                    if (inputType == BodyParsingInputType.String)
                    {
                        sourceEvent = AddSourceForString(rule, ref context, input.Value);
                    }
                    else if (inputType == BodyParsingInputType.CharArray)
                    {
                        sourceEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
                    }
                    else
                    {
                        // Kinds other than string and char[] are logged and skipped, so they
                        // produce no source event.
                        Logger.Debug(() => $"Unhandled body parsing input Type:{input.InputType}");
                    }
                    // A null event means the builder declined the value; it is neither tagged nor
                    // counted in sourceEvents.
                    if (sourceEvent != null)
                    {
                        AddDeserializationProperties(input, sourceEvent);
                        sourceEvents.Add(sourceEvent);
                    }
                }
                Logger.Trace(() => $"Finished processing Model Object for Type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");
                // Runs after every event is built, so relabelling sees the origin type the builder
                // assigned.
                AdjustSourcesForGetRequests(sourceEvents);
            }
        }

        private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] charArray)
        {
            var sourceEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);
            // A null event leaves the array unregistered, so no later propagation can find it.
            if (sourceEvent == null)
                return null;
            _assessContextInserter.AddSource(charArray, sourceEvent);
            return sourceEvent;
        }

        /// <summary>
        /// Creates a source event for a string value and inserts the marked up string on the agent local registry 
        /// for subsequent consumption by a propagation event which will reference the value as part of sink event.
        /// </summary>
        /// <param name="rule"><see cref="SourceRule"/></param>
        /// <param name="context"><see cref="DataFlowContext"/></param>
        /// <param name="val">The string value to create the source event with</param>
        /// <returns>A new source event for the given string value</returns>
        public AssessEvent AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var sourceEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (sourceEvent == null)
                return null;

            // Add marked up string to the current threads registry (in agent memory)
            // To allow later propagation events to grab it by .Equals() and pull the NodeID from the markup.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sourceEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    sourceEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    // ParameterIndex must be a valid index into Args, otherwise this throws.
                    sourceEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            _assessContextInserter.AddSource(val, sourceEvent);
            return sourceEvent;
        }

        /// <summary>
        /// Adds properties to the source event that tag it as a deserialization input source
        /// </summary>
        /// <param name="input"><see cref="BodyParsingInput"/> that contain information about the body parsing results used
        /// to create the deserialization details in the source event</param>
        /// <param name="sensorEvent">The (<see cref="AssessEvent"/>) to add the deserialization properties to</param>
        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            // Only inputs with a non-empty object graph path are tagged as deserialized; a
            // top-level value without a path keeps the plain source properties.
            if (string.IsNullOrEmpty(input.ObjectGraphPath) == false)
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        /// <summary>
        /// When we see a GET request, we need to verify that the query strings are correctly labeled.
        /// </summary>
        /// <param name="sourceEvents"></param>
        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            RequestData request = _threadDataContainer.ThreadData.Request;
            // The null-conditional operator yields false when there is no request, so nothing is
            // relabelled outside a request.
            if (request?.Method == "GET")
            {
                for (int i = 0; i < sourceEvents.Count; i++)
                {
                    AssessEvent sourceEvent = sourceEvents[i];
                    // A GET carries its input in the query string, so events the builder labelled
                    // as body input are moved there; the source name is cleared because the
                    // body-derived name does not apply.
                    if (sourceEvent.InputOriginSourceType == Common.TeamServerMessages.Finding.Event.InputOriginSourceType.BODY)
                    {
                        sourceEvent.InputOriginSourceType = Common.TeamServerMessages.Finding.Event.InputOriginSourceType.QUERYSTRING;
                        sourceEvent.InputOriginSourceName = null;
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribe from config changed
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
            // The field is always assigned in the constructor, so the null check only matters if
            // Dispose runs on a partly built instance.
            _typeReflection?.Dispose();
        }
    }
}
