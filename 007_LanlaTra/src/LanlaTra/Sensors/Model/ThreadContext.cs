/*
 * Bundles a request's data, its assess trace map and its input-source lists keyed by
 * InputOriginSourceType. The readonly fields are set once by the constructor, which keeps the
 * references it is given, so the input-source dictionary stays shared with whoever created it.
 */
#nullable enable
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Sensors;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Sensors.Model
{
    public class ThreadContext
    {
        private readonly RequestContext _requestData;
        private readonly ITraceMap _assessTraceMap;
        private readonly ConcurrentDictionary<InputOriginSourceType, List<string>> _inputSources;
        public RequestContext RequestData => _requestData;
        public ITraceMap AssessTraceMap => _assessTraceMap;
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources => _inputSources;

        public ThreadContext(RequestContext requestData, ITraceMap assessTraceMap, ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources)
        {
            _requestData = requestData;
            _assessTraceMap = assessTraceMap;
            _inputSources = inputSources;
        }
    }
}
