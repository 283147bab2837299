/*
 * Holds per-request analysis state in static AsyncLocal slots, so every AssessContext instance
 * reads and writes the same values, scoped to the current async flow. HandleRequestStart gives a
 * request a fresh trace map, input-source table, reporting throttle and header state.
 * HandleRequestEnd clears only the trace map and the input sources. Event ids are the one piece of
 * state kept per instance and shared across requests.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTra.Assess
{
	public class AssessContext : IAssessContext
	{
		/// <summary>
		/// AsyncLocal values flow into awaited continuations and child tasks, but a value set
		/// inside a child flow is not seen by the caller.
		/// </summary>
		private static readonly AsyncLocal<ITraceMap> _traceMap = new AsyncLocal<ITraceMap>();
		private static readonly AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>> _inputSources = new AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>>();
		private static readonly AsyncLocal<bool> _isInsidePropagatorScope = new AsyncLocal<bool>();
		private static readonly AsyncLocal<ReportingThrottle> _reportingThrottle = new AsyncLocal<ReportingThrottle>();
		private static readonly AsyncLocal<VulnerabilityHeaderState> _vulnerabilityHeaderState = new AsyncLocal<VulnerabilityHeaderState>();
		/// <summary>
		/// Interlocked.Increment runs before the read, so the first id returned is 2, then 3, and
		/// so on.
		/// </summary>
		private long _eventId = 1;
		private readonly ILoggingExtensions _loggingExtensions;

		public ITraceMap TraceMap
		{
			get => AssessContext._traceMap.Value;
			set => AssessContext._traceMap.Value = value;
		}

		public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources
		{
			get => AssessContext._inputSources.Value;
			set => AssessContext._inputSources.Value = value;
		}

		public bool IsInsidePropagatorScope
		{
			get => AssessContext._isInsidePropagatorScope.Value;
			set => AssessContext._isInsidePropagatorScope.Value = value;
		}

		public long GetNewEventId()
		{
			return Interlocked.Increment(ref _eventId);
		}

		public ReportingThrottle ReportingThrottle
		{
			// Creates a throttle on first read when none exists, so callers never get null, even
			// outside HandleRequestStart or after HandleRequestEnd.
			get => AssessContext._reportingThrottle.Value ?? (AssessContext._reportingThrottle.Value = new ReportingThrottle());
			set => AssessContext._reportingThrottle.Value = value;
		}

		public VulnerabilityHeaderState VulnerabilityHeaderState
		{
			get => AssessContext._vulnerabilityHeaderState.Value ?? (AssessContext._vulnerabilityHeaderState.Value = new VulnerabilityHeaderState());
			set => AssessContext._vulnerabilityHeaderState.Value = value;
		}

		public AssessContext(ILoggingExtensions loggingExtensions)
		{
			_loggingExtensions = loggingExtensions;

			// Resets the propagator flag only for the async flow that runs the constructor.
			AssessContext._isInsidePropagatorScope.Value = false;
		}

		public void HandleRequestStart()
		{
			TraceMap = new TraceMap(_loggingExtensions);
			InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
			ReportingThrottle = new ReportingThrottle();
			VulnerabilityHeaderState = new VulnerabilityHeaderState();
		}

		/// <summary>
		/// ReportingThrottle and VulnerabilityHeaderState are left in place here; the next
		/// HandleRequestStart replaces them.
		/// </summary>
		public void HandleRequestEnd()
		{
			TraceMap = null;
			InputSources = null;
		}
	}
}
