using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Specialized;
using System.Web;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Marks cookie values as sources. It handles getters that return the single value string and
    /// getters that return the value collection.
    /// </summary>
    public class CreateSourceEvent_HttpCookie : ICreateSourceEvent
    {
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
        {
            // perform source mark in accordance with rule
            // build a source event to be included in the finding
            HttpCookie cookie = context.ThisObject as HttpCookie;
            if (cookie == null)
            {
                return null;
            }

            // code to handle System.String return, the cookie value
            if (rule.SigInfo.ReturnType == "System.String")
            {
                string cookieValue = context.ReturnObject as string;
                if (string.IsNullOrEmpty(cookieValue))
                {
                    return null;
                }

                SourceCookie(rule, assessContext, ref context, cookieValue, cookie.Name);
            }

            // code to handle System.Collections.Specialized.NameValueCollection return, a cookie container
            else if (rule.SigInfo.ReturnType == "System.Collections.Specialized.NameValueCollection")
            {

                NameValueCollection cookieContainer = context.ReturnObject as NameValueCollection;
                if (cookieContainer == null || cookieContainer.Count == 0)
                {
                    return null;
                }

                // Values are read by index. A null or empty entry is skipped, and every other
                // entry is sourced under the same cookie name.
                for (int i = 0; i < cookieContainer.Keys.Count; i++)
                {
                    if (!string.IsNullOrEmpty(cookieContainer[i]))
                    {
                        SourceCookie(rule, assessContext, ref context, cookieContainer[i], cookie.Name);
                    }
                }
            }

            // Events are recorded through AddSourceTrace into the assess context, so nothing is
            // returned in either branch.
            return null;
        }

        /// <summary>
        /// Does nothing if the returned object already has a trace, so a value read twice is not
        /// sourced twice.
        /// </summary>
        private static void SourceCookie(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string cookieValue, string cookieName)
        {
            // nothing to return here
            if (assessContext.TraceMap.TryGetValue(context.ReturnObject, out _))
            {
                return;
            }

            if (!string.IsNullOrEmpty(cookieValue))
            {
                // The second argument is the last index. For example, the cookie value "abc" is
                // tagged from 0 to 2.
                TagRanges tagRanges = SourceTraceHelper.CreateTagRanges(rule, cookieValue.Length - 1);

                AssessEvent sourceEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, cookieValue, assessContext);

                // dynamically set the input origin source name to that of the cookie name being sourced
                sourceEvent.InputOriginSourceName = cookieName;

                // Add source trace and input tracking to the source
                SourceTraceHelper.AddSourceTrace(cookieValue, sourceEvent, tagRanges, assessContext);
            }
        }
    }
}
