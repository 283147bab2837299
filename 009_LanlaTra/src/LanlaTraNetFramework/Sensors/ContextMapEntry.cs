/*
 * Holds the state kept for one request: whether it should be analyzed, its request context, a
 * trace map, and lists of strings grouped by input origin type. The constructor sets all four
 * values, and the properties have private setters that only the constructor uses, so holders of an
 * entry can read these references but not replace them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors
{
    public class ContextMapEntry
    {
        private bool _shouldRequestBeAnalyzed;
        private RequestContext _requestData;
        private TraceMap _assessTraceMap;
        /// <summary>
        /// The dictionary is concurrent, but each List value is an ordinary list that callers reach
        /// by reference through AssessInputSources.
        /// </summary>
        private ConcurrentDictionary<InputOriginSourceType, List<string>> _assessInputSources;


        public ContextMapEntry(bool shouldRequestBeAnalyzed, RequestContext requestData,
            TraceMap assessTraceMap, ConcurrentDictionary<InputOriginSourceType, List<string>> assessInputSources)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
            ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
            AssessInputSources = assessInputSources;
        }

        public bool ShouldRequestBeAnalyzed
        {
            get => _shouldRequestBeAnalyzed;
            private set => _shouldRequestBeAnalyzed = value;
        }

        public RequestContext RequestData
        {
            get => _requestData;
            private set => _requestData = value;
        }

        public TraceMap AssessTraceMap
        {
            get => _assessTraceMap;
            private set => _assessTraceMap = value;
        }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> AssessInputSources
        {
            get => this._assessInputSources;
            private set => this._assessInputSources = value;
        }
    }
}
