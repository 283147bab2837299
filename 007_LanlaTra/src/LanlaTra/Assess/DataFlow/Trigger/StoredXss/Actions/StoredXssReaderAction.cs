/*
 * Sources stored-XSS taint when a data reader returns a string. Execute asks the stored-XSS
 * manager whether the column just read is tainted. If it is, CreateSourceEvent builds a trace
 * event tagged cross-site and untrusted over the whole string, carrying details of both the read
 * query and the earlier write. The event is then stored in the assess context's trace map, keyed
 * by the returned string object.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderAction : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StoredXssReaderAction));
        private readonly TriggerRule _rule;
        private readonly Sensors.Model.IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;

        public StoredXssReaderAction(TriggerRule rule, Sensors.Model.IAssessContext assessContext, ISnapshotCreator snapshotCreator, IStoredXssManager manager)
        {
            _rule = rule;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _manager = manager;
        }

        /// <summary>
        /// Null or empty strings are skipped, so nothing is traced for them. The first call
        /// argument is taken as the column index.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            var returnValue = context.ReturnObject as string;

            if (string.IsNullOrEmpty(returnValue))
            {
                return;
            }

            var dataReader = context.ThisObject;
            var columnIndex = (int) context.ParamArray[0];
            // Any result that is not a TaintedStoredXssResult, including null, is treated as "not
            // tainted".
            var taintedResult = _manager.OnReadExecuted(dataReader, columnIndex) as TaintedStoredXssResult;

            if (taintedResult == null)
            {
                Logger.Trace(() => $"No stored-xss taints detected for value read of column index {columnIndex}.");
                return;
            }

            Logger.Trace(() => $"The column at index {columnIndex} ('{taintedResult.TaintedColumnName}') is considered tainted via stored-xss, " +
                $"sourcing value.");

            var evt = CreateSourceEvent(ref context, returnValue, taintedResult, columnIndex);
            // The trace is keyed by the returned string object itself, and it replaces any earlier
            // trace held for that same object.
            _assessContext.TraceMap.AddOrReplace(context.ReturnObject, evt);
        }

        private AssessTrace CreateSourceEvent(ref DataflowContext context, string stringValue, TaintedStoredXssResult taintedResult, int columnIndex)
        {
            var tagRanges = new TagRanges();
            // Both ranges span the whole string, with an inclusive end. For "abc" they cover 0 to
            // 2. Execute rejects empty strings, so the end index is never -1.
            tagRanges.AddTagRange(0, stringValue.Length - 1, "CROSS_SITE");
            tagRanges.AddTagRange(0, stringValue.Length - 1, "UNTRUSTED");
            var m = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true);
            // The return value is marked as tracked so that the captured call reflects the newly
            // tainted result.
            m.Return.Tracked = true;
            var customEvent = AssessEventFactory.CreateCustomEvent(m, 
                                                                   methodSignature: _rule.MethodSignature, 
                                                                   type: SensorEventType.PROPAGATION, 
                                                                   ruleId: "CREATION", 
                                                                   patchAction: "R", 
                                                                   assessContext: _assessContext);
            // The origin is marked as a tainted database value rather than request input.
            customEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
            customEvent.TagRanges = tagRanges;
            // These entries link this read (query, table, column and index) back to the write that
            // stored the value, including its query, timestamp and request URL.
            customEvent.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            customEvent.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            customEvent.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            customEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
            customEvent.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            customEvent.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            customEvent.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;
            return new AssessTrace(customEvent);
        }
    }
}
