/*
 * Appends a request's location and HTTP method to a hash input under construction, and is shared
 * by several strategies.
 */
using System.Text;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Assess.Reporting.HashStrategies
{
    public class HashDataHelper
    {
        public void AddRequestData(HttpRequestDTM request, StringBuilder sb)
        {
            if (request == null)
            {
                return;
            }

            // Only one location is appended, preferring the observed route signature, then the
            // normalized URI, then the raw URI; a null request appends nothing.
            if (!string.IsNullOrEmpty(request.ObservedRouteSignature))
            {
                sb.Append(request.ObservedRouteSignature);
            }
            else if (!string.IsNullOrEmpty(request.NormalizedUri))
            {
                sb.Append(request.NormalizedUri);
            }
            else if (!string.IsNullOrEmpty(request.Uri))
            {
                sb.Append(request.Uri);
            }

            if (!string.IsNullOrEmpty(request.Method))
            {
                sb.Append(request.Method);
            }
        }
    }
}
