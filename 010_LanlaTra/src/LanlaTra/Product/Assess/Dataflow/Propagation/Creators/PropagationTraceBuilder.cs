/*
 * Creates assess events and traces for propagation rules and keeps a stack-trace flag in step with
 * configuration. CreateEvent runs the tag command and returns null when there are no tags or no
 * earlier traces to extend; otherwise BuildAssessEvent captures the method call and wraps it in an
 * event with a new id and the rule's operation. Create then pairs that event with the earlier
 * traces. The constructor subscribes to configuration changes and Dispose removes that
 * subscription.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
	public class PropagationTraceBuilder : IPropagationTraceBuilder, IDisposable
	{
		private bool _shouldCaptureStackTrace;

		private readonly IEventIdProvider _eventIdProvider;
		private readonly IConfiguration _config;
		private readonly ISnapshotCreator _snapshotCreator;

		public PropagationTraceBuilder(IEventIdProvider eventIdProvider, IConfiguration config, ISnapshotCreator snapshotCreator)
		{
			//set fields
			_eventIdProvider = eventIdProvider;
			_config = config;
			_snapshotCreator = snapshotCreator;

			// Stack traces are captured unless assess.stacktraces is None; OnConfigChanged
			// recomputes this so events built later follow the new setting.
			_shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
			_config.ConfigChanged += OnConfigChanged;
		}

		// If the value is set to none then we won't display any stack traces in dataflow
		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// if changed value setting is the relevant config key
			if (e.ChangedValueKeys.Contains("assess.stacktraces"))
			{
				_shouldCaptureStackTrace = _config.GetStackTraceConfigurationValue("assess.stacktraces") != StackTraceConfiguration.None;
			}
		}

		public AssessEvent CreateEvent(DataflowRule rule, ref DataflowContext context, TrackingContext tracking, ITagCommand tagCommand)
		{
			var tags = tagCommand.Execute(ref context, tracking);
			if (tags == null)
			{
				return null;
			}

			if (!tags.HasTags())
			{
				return null;
			}

			// Without earlier traces there is no flow for this event to continue, so none is
			// built.
			if (!tracking.HasPreviousTraces)
			{
				return null;
			}

			return BuildAssessEvent(rule, ref context, tracking, tags);
		}

		public AssessTrace Create(DataflowRule rule, ref DataflowContext context, TrackingContext tracking, ITagCommand tagCommand)
		{
			var assessEvent = CreateEvent(rule, ref context, tracking, tagCommand);

			if (assessEvent == null)
			{
				return null;
			}

			// The new event goes into a trace together with the previous traces, so the caller
			// receives the whole chain.
			return new AssessTrace(tracking.PreviousTraces, assessEvent);
		}

		private AssessEvent BuildAssessEvent(DataflowRule rule, ref DataflowContext context, TrackingContext tracking, TagRanges tags)
		{
			var methodInfo = _snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, _shouldCaptureStackTrace, false);
			methodInfo.UpdateTracked(tracking);
			var assessEvent = new AssessEvent(methodInfo, _eventIdProvider.GetNewEventId(), tracking.PreviousTraces, rule)
			{
				TagRanges = tags
			};
			assessEvent.AddOperationProperty(rule.Operation);
			return assessEvent;
		}

		public void Dispose()
		{
			//unsubscribe from Config changes
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
