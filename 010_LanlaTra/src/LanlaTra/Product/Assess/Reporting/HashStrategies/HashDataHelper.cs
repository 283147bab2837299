/*
 * Appends a request locator and the HTTP method to a caller's StringBuilder for the hash
 * strategies, taking the first available of queue name, procedure name, route signature,
 * normalized URI and raw URI.
 */
using System.Text;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    /// <summary>
    /// Creates consistent URI and method info strings used in hash strategies
    /// </summary>
    public class HashDataHelper
    {
        public void AddRequestData(RequestData request, RequestActivity requestActivity, StringBuilder sb)
        {
            // A null request or activity appends nothing and leaves the caller's builder as it
            // was.
            if (request == null) return;
            if (requestActivity == null) return;
            // Queue and procedure names end the method early, so the HTTP method is not appended
            // after them. Unlike the later choices, they are appended without an emptiness check.
            if (requestActivity.TryGetSupplementalData(FindingProperties.QueueName, out var queueName))
            {
                sb.Append(queueName);
                return;
            }
            else if (requestActivity.TryGetSupplementalData(FindingProperties.ProcedureName, out var procedureName))
            {
                sb.Append(procedureName);
                return;
            }
            else if (requestActivity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out var routeSignature) && !string.IsNullOrEmpty(routeSignature))
            {
                sb.Append(routeSignature);
            }
            else if (!string.IsNullOrEmpty(request.StandardNormalizedUri))
            {
                sb.Append(request.StandardNormalizedUri);
            }
            else if (!string.IsNullOrEmpty(request.Uri))
            {
                sb.Append(request.Uri);
            }
            if (!string.IsNullOrEmpty(request.Method))
                sb.Append(request.Method);
        }
    }
}
