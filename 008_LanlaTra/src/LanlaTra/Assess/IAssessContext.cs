/*
 * Declares per-context assessment state: a trace map, input sources keyed by origin type, a
 * reporting throttle, vulnerability header state, new event ids, source and propagation event
 * counts, and request start and end hooks.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.Reporting;
using LanlaTra.Sensors.Model;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Assess
{
    public interface IAssessContext
    {
        ITraceMap TraceMap { get; set; }
        ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; set; }
        long GetNewEventId();
        ReportingThrottle ReportingThrottle { get; set; }
        VulnerabilityHeaderState VulnerabilityHeaderState { get; set; }
        void HandleRequestStart();
        void HandleRequestEnd();
        int GetSourceEventCount();
        void IncrementSourceEventCount();
        int PropagationEventCount { get; set; }
    }
}
