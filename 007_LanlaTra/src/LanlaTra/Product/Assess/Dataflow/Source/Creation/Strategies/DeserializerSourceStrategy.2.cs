using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTra.Product.Shared.Source;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies
{
    /// <summary>
    /// This strategy deserializes inputs that originated from the body of an http request.
    /// </summary>
    /// <seealso cref="ISourceStrategy" />
    /// <seealso cref="System.IDisposable" />
    public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
    {
        /// <summary>
        /// The configuration
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// The thread data container
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("DeserializerSourceStrategy");

        /// <summary>
        /// The event builder
        /// </summary>
        private readonly SourceEventBuilder _eventBuilder;

        /// <summary>
        /// This is value is updated whenever a configuration change message is recived.  Using
        /// a cached value for performance sake.
        /// </summary>
        private bool _isAssessEnabled;

        /// <summary>
        /// The deserializer
        /// </summary>
        private readonly TypeReflection _typeReflection;

        /// <summary>
        /// The assess context inserter
        /// </summary>
        private readonly IAssessContextInserter _assessContextInserter;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeserializerSourceStrategy" /> class.
        /// </summary>
        /// <param name="threadDataContainer">The thread data container.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="eventBuilder">The event builder.</param>
        /// <param name="assessContextInserter">The assess context inserter.</param>
        /// <param name="propAndFieldInfoCache">The property and field information cache.</param>
        public DeserializerSourceStrategy([NotNull] IThreadDataContainer threadDataContainer,
                                          [NotNull] IConfiguration config,
                                          [NotNull] SourceEventBuilder eventBuilder,
                                          [NotNull] IAssessContextInserter assessContextInserter,
                                          [NotNull] IPropAndFieldInfoCache propAndFieldInfoCache)
        {
            _threadDataContainer = threadDataContainer;

            _config = config;
            // Subscribing here ties this instance to the configuration's event list, so Dispose
            // must run to unsubscribe, or the configuration keeps the strategy alive and keeps
            // calling it.
            _config.ConfigChanged += OnConfigChanged;

            _eventBuilder = eventBuilder;

            _assessContextInserter = assessContextInserter;
            // The flag is read once here and then refreshed only by OnConfigChanged, so Execute
            // never queries the configuration on the hot path.
            _isAssessEnabled = config.GetBoolValue("assess.enable");

            _typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);
        }

        /// <summary>
        /// Called when the configuration has changed.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">The <see cref="ConfigValuesChangedEventArgs"/> instance containing the event data.</param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other keys in the change set are ignored; only a change to "assess.enable" re-reads
            // the flag.
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                _isAssessEnabled = _config.GetBoolValue("assess.enable");
            }
        }

        /// <summary>
        /// Executes the strategy.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="target">The target.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // The message is built lazily, so target.GetType() runs only when trace logging is on;
            // with trace enabled a null target would throw here before any check.
            Logger.Trace(() => $"Model Object Type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            // Both gates come before reflection over the model object, which is the expensive
            // step, so a disabled or suppressed request costs nothing more.
            if (!_isAssessEnabled) return;

            if (_assessContextInserter.ShouldCreateSourceEvent() == false) return;

            // The returned list carries one entry per string or char array found in the object
            // graph, each with its path; an empty list leads straight to the GET adjustment with
            // nothing to change.
            var results = _typeReflection.ProcessModelObject(target, true, "input", false);
            var sourceEvents = new List<AssessEvent>();

            if (results.Count > 0)
            {
                // Create source objects for each and add properties to the grouped event.
                for (int i = 0; i < results.Count; i++)
                {
                    var input = results[i];

                    AssessEvent sourceEvent = null;

                    switch (input.InputType)
                    {
                        case BodyParsingInputType.String:
                            sourceEvent = AddSourceForString(rule, ref context, input.Value);

                            break;
                        case BodyParsingInputType.CharArray:
                            sourceEvent = AddSourceForCharArray(rule, ref context, input.CharArray);

                            break;
                        // Input kinds other than String and CharArray produce no source event and
                        // are only logged, so they are not tracked.
                        default:
                            Logger.Debug(() => $"Unhandled body parsing input Type:{input.InputType}");
                            break;
                    }

                    // The builder may decline to build an event, in which case nothing is
                    // registered and the input is not counted in sourceEvents.
                    if (sourceEvent != null)
                    {
                        AddDeserializationProperties(input, sourceEvent);
                        sourceEvents.Add(sourceEvent);
                    }
                }
            }


            Logger.Trace(() => $"Finished processing Model Object for Type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");

            // This runs after all events are collected so the origin correction is applied once to
            // every event from this call.
            AdjustSourcesForGetRequests(sourceEvents);
        }

        /// <summary>
        /// Adds the source event for a character array.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="charArray">The character array.</param>
        /// <returns></returns>
        private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataFlowContext context, char[] charArray)
        {
            var sensorEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);

            // A null event means no source is registered for the array, and the caller skips
            // deserialization properties for it.
            if (sensorEvent == null)
            {
                return null;
            }

            _assessContextInserter.AddSource(charArray, sensorEvent);

            return sensorEvent;
        }

        /// <summary>
        /// Adds the source event for a string.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        public AssessEvent AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);

            if (sensorEvent == null)
            {
                return null;
            }

            // Only the slot the rule points at is marked; Target types outside these three cases
            // leave every NeedsHashCodeAppended flag as the builder set it.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    sensorEvent.ReturnField.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.ThisObject:
                    sensorEvent.ThisObject.NeedsHashCodeAppended = false;
                    break;
                case DataPointerType.Parameter:
                    // ParameterIndex must be a valid index into Args for this event, or this line
                    // throws.
                    sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            _assessContextInserter.AddSource(val, sensorEvent);

            return sensorEvent;
        }

        /// <summary>
        /// Adds properties to the source event related to deserialization.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="sensorEvent">The sensor event.</param>
        private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
        {
            // Inputs without an object graph path get no deserialization properties, so the event
            // carries no "deserialization" marker.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                sensorEvent.AddOperationProperty("deserialization");
                sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
                sensorEvent.EventProperties["deserializationSource"] = "request body";
            }
        }

        /// <summary>
        /// There is an issue in the ASP.NET framework where calling Request.GetBufferedInputStream
        /// caused ASP.NET to mark the input type as POST regardless of the actual value in the HTTP
        /// Request. This occurs only for GET request types and appears to be framework code that checks
        /// the type of request that fails to get updated when a buffered stream is being read. To correct
        /// this issue, here we are updating the input type and remove the input origin source name for
        /// GET requests.
        /// </summary>
        /// <param name="sourceEvents">The source events.</param>
        private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
        {
            // A missing request yields a null method, which is not "GET", so events are left
            // unchanged.
            if (_threadDataContainer.ThreadData.Request?.Method != "GET")
            {
                return;
            }

            for (int i = 0; i < sourceEvents.Count; i++)
            {
                var sourceEvent = sourceEvents[i];
                // Only BODY events are rewritten; events with any other origin keep their type and
                // name.
                if (sourceEvent.InputOriginSourceType == Common.TeamServerMessages.Finding.Event.InputOriginSourceType.BODY)
                {
                    sourceEvent.InputOriginSourceType = Common.TeamServerMessages.Finding.Event.InputOriginSourceType.QUERYSTRING;
                    // The name is cleared because it describes the body input, which does not
                    // apply once the origin is the query string.
                    sourceEvent.InputOriginSourceName = null;
                }
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
            // The null-conditional keeps Dispose from throwing if _typeReflection is null, and the
            // unsubscribe above runs first either way.
            _typeReflection?.Dispose();
        }
    }
}
