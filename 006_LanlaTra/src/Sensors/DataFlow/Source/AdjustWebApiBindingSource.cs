/*
 * Relabels a freshly built source event for GET requests: an origin of HTTP body becomes query
 * string and its source name is cleared, while other methods and other origins are left as they
 * are.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Source
{
    public class AdjustWebApiBindingSource : IAfterCreateSourceEvent
    {
        public void AdjustSensorEvent(AssessEvent traceEvent, IRequestContext requestContext)
        {
            if (requestContext.Current is RequestContext request)
            {
                // The comparison is ordinal and case-sensitive, so a method spelled "get" is not
                // relabeled.
                if (request.Method == "GET")
                {
                    if (traceEvent.InputOriginSourceType == InputOriginSourceType.HttpBody)
                    {
                        traceEvent.InputOriginSourceType = InputOriginSourceType.HttpQueryString;
                        traceEvent.InputOriginSourceName = null;
                    }
                }
            }
        }
    }
}
