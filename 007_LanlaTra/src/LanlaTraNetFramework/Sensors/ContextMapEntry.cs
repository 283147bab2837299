/*
 * Holds a request's analysis flag together with its request data, assess trace map and assess
 * input sources. Every property has a private setter and is assigned only in the constructor, so
 * an entry's references don't change after it is created. The objects those references point to,
 * such as the concurrent input-source dictionary, are stored as given and can still be modified
 * through them. Unlike ThreadContext, this type also carries the analysis flag and uses the
 * concrete TraceMap type.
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
        private bool shouldRequestBeAnalyzed;
        private RequestContext requestData;
        private TraceMap assessTraceMap;
        private ConcurrentDictionary<InputOriginSourceType, List<string>> assessInputSources;

        public ContextMapEntry(bool shouldRequestBeAnalyzed, RequestContext requestData, TraceMap assessTraceMap, ConcurrentDictionary<InputOriginSourceType, List<string>> assessInputSources)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
            ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
            AssessInputSources = assessInputSources;
        }

        public bool ShouldRequestBeAnalyzed
        {
            get
            {
                return shouldRequestBeAnalyzed;
            }
            private set
            {
                shouldRequestBeAnalyzed = value;
            }
        }

        public RequestContext RequestData
        {
            get
            {
                return requestData;
            }
            private set
            {
                requestData = value;
            }
        }

        public TraceMap AssessTraceMap
        {
            get
            {
                return assessTraceMap;
            }
            private set
            {
                assessTraceMap = value;
            }
        }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> AssessInputSources
        {
            get
            {
                return assessInputSources;
            }
            private set
            {
                assessInputSources = value;
            }
        }
    }
}
