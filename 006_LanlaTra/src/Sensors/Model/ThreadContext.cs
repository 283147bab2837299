/*
 * Bundles one request's data, its assess trace map and its input sources keyed by origin type into
 * one holder with get-only properties; the constructor stores the references exactly as they are
 * passed.
 */
using LanlaTra.Assess;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Properties;

namespace LanlaTra.Sensors.Model
{
    public class ThreadContext
    {
        public RequestContext RequestData { get; }
        public ITraceMap AssessTraceMap { get; }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; }

        public ThreadContext(RequestContext requestData, ITraceMap assessTraceMap, ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
            InputSources = inputSources;
        }
    }
}
