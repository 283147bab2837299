namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;
    using LanlaTra.Protect;
    using LanlaTra.Sensors.BodyParsing;
    using LanlaTra.Sensors.DataFlow;
    using LanlaTra.Sensors.Model;
    using System.Collections.Generic;

    /// <summary>
    /// Records request-body values rebuilt into a model object as Assess sources and hands the same
    /// inputs to Protect. Either feature can run on its own.
    /// </summary>
    public class DeserializerSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// The agent configuration
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// The http info required for handling the request
        /// </summary>
        private readonly IRequestContext _requestContext;

        /// <summary>
        /// The manager of Protect and it's components
        /// </summary>
        private readonly IProtectManager _protectManager;

        private readonly SourceEventBuilder _eventBuilder;

        private readonly AssessContextInserter _assessContextInserter;

        /// <summary>
        /// Flag indicating if assess is enabled
        /// </summary>
        private bool _assessEnabled;

        /// <summary>
        /// Flag indicating if protect is enabled
        /// </summary>
        private bool _protectEnabled;

        /// <summary>
        /// This defines a strategy for extracting the deserialized data from an object instance.
        /// </summary>
        /// <param name="requestContext">The http info required for handling the request.</param>
        /// <param name="config">The agent configuration.</param>
        /// <param name="protectManager">The manager of Protect and it's components.</param>
        /// <param name="eventBuilder">Builds events from source data and rules.</param>
        /// <param name="assessContextInserter">Adds events to the <see cref="AssessManager"/>.</param>
        public DeserializerSourceStrategy(
            IRequestContext requestContext,
            IConfiguration config,
            IProtectManager protectManager,
            SourceEventBuilder eventBuilder,
            AssessContextInserter assessContextInserter)
        {
            this._requestContext = requestContext;
            this._config = config;
            this._protectManager = protectManager;
            this._eventBuilder = eventBuilder;
            this._assessContextInserter = assessContextInserter;

            // Both flags are read once here and then refreshed by ConfigValueChanged. They are not
            // re-read on every Execute call.
            this._assessEnabled = config.GetBoolValue("assess.enable");
            this._protectEnabled = config.GetBoolValue("protect.enable");

            // The handler stays attached for as long as the configuration object lives, so this
            // strategy is never released before it.
            this._config.ConfigChanged += this.ConfigValueChanged;
        }

        /// <summary>
        /// Handle config change events
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the listing of changed values</param>
        private void ConfigValueChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only keys named in the change event are re-read, so a change to an unrelated setting
            // leaves the cached flags alone.
            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                this._assessEnabled = this._config.GetBoolValue("assess.enable");
            }

            if (e.ChangedValueKeys.Contains("protect.enable"))
            {
                this._protectEnabled = this._config.GetBoolValue("protect.enable");
            }
        }

        /// <summary>
        /// Perform the strategy.
        /// </summary>
        /// <param name="rule">A <see cref="SourceRule"/> to be used during strategy execution.</param>
        /// <param name="context">The context for the current data flow.</param>
        /// <param name="target">The target of the strategy.</param>
        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // The message is built inside a lambda, so GetType is only called when verbose logging
            // is enabled. A null target would still fail later, at ProcessModelObject.
            Logging.LogVerbose(() => $"DeserializerSourceEventFactory modelObject type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

            // Inspect the model object looking for string values
            var handler = new TypeReflection(true);
            // The input list is built even when Assess is disabled, because Protect uses the same
            // list further down.
            var inputs = handler.ProcessModelObject(target, true);

            var results = new List<AssessEvent>();
            if (this._assessEnabled)
            {
                // Only string and char[] inputs become source events. Any other input type is
                // logged and skipped, but it is still passed to Protect.
                for (int i = 0; i < inputs.Count; i++)
                {
                    var input = inputs[i];
                    if (input.InputType == BodyParsingInputType.String)
                    {
                        var result = this.AddSourceForString(rule, ref context, input.Value);
                        // A null event means the builder declined this input. Such inputs get no
                        // deserialization traits and are left out of the query-string fallback.
                        if (result != null)
                        {
                            SetDeserializationTraits(input, result);
                            results.Add(result);
                        }
                    }
                    else if (input.InputType == BodyParsingInputType.CharArray)
                    {
                        var result = this.AddSourceForCharArray(rule, ref context, input.CharArray);
                        if (result != null)
                        {
                            SetDeserializationTraits(input, result);
                            results.Add(result);
                        }
                    }
                    else
                    {
                        Logging.LogDebug(() => $"Unhandled body parsing input type:{input.InputType}");
                    }
                }

                Logging.LogVerbose(() => $"Finished processing model object for type:{target.GetType().FullName} with {inputs.Count} inputs found and created {results.Count} source events.");

                // The fallback runs only after every event has been built, so it can relabel the
                // complete set in one pass.
                FallbackSourceToQueryString(results);
            }

            // Protect receives every parsed input, whatever the Assess outcome, including inputs
            // that produced no source event.
            if (this._protectEnabled)
            {
                this._protectManager.OnBodyInputReceived(this._requestContext.Current, inputs);
            }
        }

        private AssessEvent AddSourceForCharArray(
            SourceRule rule,
            ref DataFlowContext context,
            char[] val)
        {
            // The source is registered against the char[] instance itself. Later tracking depends
            // on that same array object.
            var evt = this._eventBuilder.BuildForCharArrayTarget(rule, val, ref context);
            if (evt == null)
            {
                return null;
            }

            this._assessContextInserter.AddSource(val, evt);
            return evt;
        }

        /// <summary>
        /// Unlike the char[] path, this clears the hash-code suffix on whichever data pointer the
        /// rule targets.
        /// </summary>
        public AssessEvent AddSourceForString(SourceRule rule, ref DataFlowContext context, string val)
        {
            var evt = this._eventBuilder.BuildForStringTarget(rule, val, ref context);
            if (evt == null)
            {
                return null;
            }

            // For a Parameter target, ParameterIndex must be a valid index into evt.Args, or this
            // throws. Any other target type is left unchanged.
            switch (rule.Target.Type)
            {
                case DataPointerType.Return:
                    evt.ReturnField.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.ThisObject:
                    evt.ThisObject.NeedsHashCodeAppended = false;
                    break;

                case DataPointerType.Parameter:
                    evt.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
                    break;
            }

            this._assessContextInserter.AddSource(val, evt);
            return evt;
        }

        /// <summary>
        /// Add deserialization properties used for the trace rule sent to TeamServer.
        /// </summary>
        /// <param name="input">The input found by deserialization</param>
        /// <param name="result">The event that has been created from the input</param>
        private static void SetDeserializationTraits(BodyParsingInput input, AssessEvent result)
        {
            // Inputs with no object-graph path get no deserialization properties, even though they
            // were produced by deserialization.
            if (!string.IsNullOrEmpty(input.ObjectGraphPath))
            {
                result.AddOperationProperty("deserialization");
                result.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
                result.EventProperties["deserializedObject"] = input.OriginalObject;
                result.EventProperties["deserializationSource"] = "request body";
            }
        }

        /// <summary>
        /// Body source is on array properties are too specific and should just actual showas
        /// as possible HTTP properties that mimic query string.
        /// </summary>
        /// <param name="results">The source events created from the body.</param>
        private void FallbackSourceToQueryString(List<AssessEvent> results)
        {
            // Outside a request there is no method to check, so the events keep their BODY origin.
            var request = this._requestContext.Current;
            if (request == null)
            {
                return;
            }

            // Only GET requests are relabelled. For any other method the body origin is kept.
            bool isRequestMethodTheSame = request.Method == "GET";
            if (!isRequestMethodTheSame)
            {
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                var evt = results[i];
                if (evt.InputOriginSourceType == InputOriginSourceType.BODY)
                {
                    // Body values are treated as query string parameters
                    evt.InputOriginSourceType = InputOriginSourceType.QUERYSTRING;
                    // The name is cleared because a name derived from the body would not match a
                    // query-string parameter.
                    evt.InputOriginSourceName = null;
                }
            }
        }
    }
}
