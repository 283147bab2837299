/*
 * Builds assess events and traces for propagation rules. CreateEvent runs the tag command and
 * builds an event only when tags exist and the tracking context has previous traces. Create wraps
 * that event with those previous traces. The stack-trace capture flag is read from configuration
 * when the builder is constructed and updated whenever the "assess.stacktraces" key changes.
 * Because the constructor subscribes to the configuration's change event, Dispose must be called
 * to unsubscribe.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.TagCommands;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class PropagationTraceBuilder : IPropagationTraceBuilder, IDisposable
    {
        private const string AssessStackTracesKey = "assess.stacktraces";
        /// <summary>
        /// Not readonly because OnConfigChanged can replace it after construction. Every event
        /// snapshot reads the current value.
        /// </summary>
        private bool _shouldCaptureStackTrace;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IConfiguration _config;
        private readonly ISnapshotCreator _snapshotCreator;

        public PropagationTraceBuilder(IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator)
        {
            _eventIdProvider = eventIdProvider;
            _config = config;
            _config.ConfigChanged += OnConfigChanged;
            _snapshotCreator = snapshotCreator;
            // Any stack-trace setting other than None turns capture on.
            _shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue(AssessStackTracesKey) !=
                StackTraceConfiguration.None;
        }

        /// <summary>
        /// Updates the event snapshot stack trace property when config values changed
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other configuration changes leave the flag alone.
            if (e.ChangedValueKeys.Contains(AssessStackTracesKey))
            {
                _shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue(AssessStackTracesKey) !=
                StackTraceConfiguration.None;
            }
        }

        /// <summary>
        /// Creates an assess event. Does not create a AssessTrace. If the AssessTrace is being returned as an updated
        /// object, then this method should not be used. This is for the case when we need to create an
        /// event to attach ad-hoc data.
        /// </summary>
        public AssessEvent CreateEvent(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, ITagCommand tagCommand)
        {
            // The checks run in order: a null tag result, an empty tag result, then a missing
            // previous trace. Each one ends with null, and only then is a snapshot captured.
            var tags = tagCommand.Execute(ref context, tracking);

            if (tags == null)
            {
                return null;
            }

            if (!tags.HasTags())
            {
                return null;
            }

            if (!tracking.HasPreviousTraces)
            {
                return null;
            }

            return BuildAssessEvent(rule, ref context, tracking, tags);
        }
        
        public AssessTrace Create(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, ITagCommand tagCommand)
        {
            var assessEvent = CreateEvent(rule, ref context, tracking, tagCommand);

            if (assessEvent == null)
            {
                return null;
            }

            // The new trace links the incoming previous traces to the event built for this call.
            return new AssessTrace(tracking.PreviousTraces, assessEvent);
        }

        private AssessEvent BuildAssessEvent(DataFlowRule rule, ref DataFlowContext context, TrackingContext tracking, TagRanges tags)
        {
            // The stack trace is captured only when the configuration flag is currently on.
            MethodSnapshot snapshot = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTrace, false);
            snapshot.UpdateTracked(tracking);
            // Each event gets a fresh ID from the provider and keeps the previous traces and the
            // rule.
            var assessEvent = new AssessEvent(snapshot, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, rule)
            {
                TagRanges = tags
            };

            // The rule's operation is added to the event as a property.
            assessEvent.AddOperationProperty(rule.Operation);
            return assessEvent;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
