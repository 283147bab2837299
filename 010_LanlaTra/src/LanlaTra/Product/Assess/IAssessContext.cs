using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Product.Assess
{
    /// <summary>
    /// What a request records for Assess: its trace map, the inputs seen, the event counts.
    /// </summary>
    public interface IAssessContext
    {
        void HandleRequestStart();
        void HandleRequestEnd();
        void IncrementSourceEventCount();
        void IncrementPropagationEventCount(int add = 1);
        ITraceMap TraceMap { get; }
        ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; }
        IReportingThrottle ReportingThrottle { get; }
        int SourceEventCount { get; }
        int PropagationEventCount { get; }
    }
}
