/*
 * Turns a string read from a data reader into a new taint source when the stored XSS manager
 * reports that the column holds tainted stored data. It builds a creation event marked as coming
 * from a tainted database and tags the whole value as Source and Xss. It attaches the read and
 * write details from the manager's result and stores the trace in the thread's trace map under the
 * string that was read.
 */
using System;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using HttpRequest = LanlaTra.Model.Http.RequestData;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderReadAction : IDataFlowAction
    {
        public StoredXssReaderReadAction(
            TriggerRule rule,
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            ISnapshotCreator snapshotCreator,
            IStoredXssManager manager)
        {
            _rule = rule;
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _snapshotCreator = snapshotCreator;
            _manager = manager;
        }

        public void Execute(ref DataFlowContext context)
        {
            var stringValue = context.ReturnObject as string;

            // Null and empty values are skipped, so only non-empty strings can become sources.
            if (!string.IsNullOrEmpty(stringValue))
            {
                // The first argument is unboxed as an int column ordinal; any other type throws
                // here.
                var columnIndex = (int)context.ParamArray[0];
                var taintedReader = _manager.OnReadExecuted(context.ThisObject, columnIndex);
                var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;

                // The manager's answer counts only when it is a TaintedStoredXssResult, and
                // nothing is stored when no assess context provides a trace map.
                if ((taintedReader is TaintedStoredXssResult result) && (traceMap != null))
                {
                    var trace = CreateSourceEvent(ref context, stringValue, result, columnIndex);

                    // Keying the trace by the read string lets later trace-map lookups of that
                    // value, such as the tainted-parameter scan in the reader-created action, find
                    // this trace.
                    traceMap.AddOrReplace(stringValue, trace);
                }
            }
        }

        private AssessTrace CreateSourceEvent(ref DataFlowContext context, string stringValue, TaintedStoredXssResult taintedResult, int columnIndex)
        {
            var methodSnapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, false);
            var tagRanges = new TagRanges();

            // Both tags span the whole value; for a five-character string the range is 0 to 4.
            tagRanges.AddTagRange(0, stringValue.Length - 1, EventTag.Source);
            tagRanges.AddTagRange(0, stringValue.Length - 1, EventTag.Xss);

            if (methodSnapshot.Return != null)
            {
                methodSnapshot.Return.Tracked = true;
            }

            var assessEvent = AssessEventFactory.CreateCustomEvent(
                eventSnapshot: methodSnapshot,
                calleeSnapshot: null,
                signature: _rule.MethodSignature,
                eventType: SensorEventType.PROPAGATION,
                eventSubtype: "CREATION",
                message: null,
                sourceType: "R",
                eventIdProvider: _eventIdProvider);

            assessEvent.InputOriginSourceType = Common.TeamServerMessages.Finding.Event.InputOriginSourceType.TAINTED_DATABASE;
            assessEvent.TagRanges = tagRanges;
            assessEvent.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            assessEvent.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            assessEvent.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            // The ordinal is stored as text, next to the details taken from the manager's result.
            assessEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
            assessEvent.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            assessEvent.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            assessEvent.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;

            return new AssessTrace(assessEvent);
        }

        private readonly TriggerRule _rule;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;
    }
}
