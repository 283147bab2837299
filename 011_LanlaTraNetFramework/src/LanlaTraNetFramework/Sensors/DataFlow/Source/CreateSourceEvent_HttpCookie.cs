/*
 * Acts as a source sensor for System.Web.HttpCookie getters. After a getter returns, it records a
 * source trace, labelled with the cookie's name, for the returned string value or for each
 * non-empty entry of the returned NameValueCollection. Results are stored through
 * SourceTraceHelper in the assess context rather than returned.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using DalteNo.Policy;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;


namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    public class CreateSourceEvent_HttpCookie : ICreateSourceEvent

    {
       
        public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context,IAssessContext assessContext)
        {
            // Calls whose receiver is not an HttpCookie are ignored.
            var thisHttpCookie = context.ThisObject as HttpCookie;
            if (thisHttpCookie == null)
            {
                return null;
            }

            //DataFlowSignatures.System.Web.HttpCookie.get_Value_String
            if (rule.SigInfo.ReturnType == "System.String")
            {
                string cookieValue = context.ReturnObject as string;
                if (string.IsNullOrEmpty(cookieValue))
                {
                    return null;
                }
                // The cookie's name, not its value, becomes the origin name of the event.
                SourceCookie(rule, assessContext, ref context, cookieValue, thisHttpCookie.Name);
            }
            //DataFlowSignatures.System.Web.HttpCookie.get_Values_NameValueCollection
            else if (rule.SigInfo.ReturnType == "System.Collections.Specialized.NameValueCollection")
            {
                var cookieValuesCollection = context.ReturnObject as NameValueCollection;
                if (cookieValuesCollection == null || cookieValuesCollection.Count == 0)
                {
                    return null;
                }
                // Each non-empty entry gets its own source event, and every one is labelled with
                // the cookie's name rather than the entry key.
                for (int i = 0; i<cookieValuesCollection.Keys.Count; i++)
                {
                    if (!string.IsNullOrEmpty(cookieValuesCollection[i]))
                    {
                        SourceCookie(rule, assessContext, ref context, cookieValuesCollection[i], thisHttpCookie.Name); ;
                    }
                }
            }
            // Every path returns null because the events are recorded as side effects.
            return null;
        }

        private static void SourceCookie(SourceRule rule, IAssessContext assessContext, ref DataFlowContext context, string cookieValue,string cookieName)
        {
            
            // A return object that is already traced is skipped, so repeated reads do not add
            // duplicate traces.
            if (assessContext.TraceMap.TryGetValue(context.ReturnObject, out var currentTrace))
            {
                return;
            }
            if (!string.IsNullOrEmpty(cookieValue))
            {
                // Passes the last character index, e.g. 4 for the five-character value "abcde".
                var range = SourceTraceHelper.CreateTagRanges(rule, cookieValue.Length-1);
                var assessEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, cookieValue, assessContext);
                assessEvent.InputOriginSourceName = cookieName;
                SourceTraceHelper.AddSourceTrace((object)cookieValue, assessEvent, range, assessContext);
            }
        }
    }
}
