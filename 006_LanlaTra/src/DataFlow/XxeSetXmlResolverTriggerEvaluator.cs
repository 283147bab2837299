using System.Xml;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow {
    /// <summary>
    /// Flags set_XmlResolver on an XmlTextReader that allows DTDs and is itself tracked as
    /// untrusted data.
    /// </summary>
    public class XxeSetXmlResolverTriggerEvaluator : ITriggerEvaluator {
        private readonly IAssessContext _assessContext;

        public XxeSetXmlResolverTriggerEvaluator(IAssessContext assessContext) {
            _assessContext = assessContext;
        }

        public bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking) {

            //  avoid first parameter being null for this version of set_XmlResolver()
            var paramArray = context.ParamArray;
            if (paramArray == null || paramArray.Length == 0) {
                return false;
            }
            // A null resolver turns off external entity resolution, so no finding is made.
            if (context.ParamArray[0] == null) //if Null Reference avoid NullReferenceException, it is safe
            {
                return false;
            }

            //  avoid non XmlTextReader classes exploit
            var xmlTextReaderObject = context.ThisObject as XmlTextReader;
            if (xmlTextReaderObject == null) {
                return false;
            }

            // avoid DTD prohibitions
            if (xmlTextReaderObject.ProhibitDtd) {
                return false;
            }

            // avoid those XmlTextReader objects not marked as UNTRUSTED through the dataflow context
            if (_assessContext.TraceMap.TryGetValue(xmlTextReaderObject, out var inboundTrace)) {
                // Recording the trace is what ties the finding back to the untrusted source.
                tracking.ThisObjectTracked = true;
                tracking.AddTrace(inboundTrace);
            }
            else {
                Logging.LogVerbose("XXETrigger.Execute XXE rule not satisfied (safe) - XmlTextReader not tracked.");
                return false;
            }

            return true;    // we made it - XXE found!
        }
    }
}
