/*
 * Marks a string read from a database reader column as a stored cross-site scripting source when
 * the manager reports that column as tainted. Execute takes the reader from the instrumented
 * call's this-object and the column index from its first argument, then asks the manager about
 * that read. If the result is tainted and the returned string is non-empty, it builds a source
 * trace and records it in the assess context's trace map, keyed by the returned string.
 * CreateSourceEvent builds that trace from a method snapshot, tags covering the whole string, and
 * the read and write details the manager supplied.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using DalteNo.Model;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderAction : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssReaderAction");

        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;

        public StoredXssReaderAction(TriggerRule rule, IAssessContext assessContext, ISnapshotCreator snapshotCreator, IStoredXssManager manager)
        {
            _rule = rule;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _manager = manager;
        }

        public void Execute(ref DataFlowContext context)
        {
            object dataReader = context.ThisObject;
            // The cast requires the hooked method's first parameter to be a boxed int column
            // index; any other type throws InvalidCastException.
            int colIndex = (int)context.ParamArray[0];

            var result = _manager.OnReadExecuted(dataReader, colIndex);
            if (result is TaintedStoredXssResult taintedResult)
            {
                var stringResult = context.ReturnObject as string;
                // Null and empty values are skipped: a non-string return becomes null through the
                // as cast, and an empty string has no characters to tag.
                if (!string.IsNullOrEmpty(stringResult))
                {
                    Logger.Trace(() => $"The column at index {colIndex} ('{taintedResult.TaintedColumnName}') is considered tainted via stored-xss, " +
                                      $"sourcing value.");

                    AssessTrace traceEvent = CreateSourceEvent(ref context, stringResult, taintedResult, colIndex);
                    // AddOrReplace keys the trace by the returned string object and replaces any
                    // trace already held for that same object.
                    _assessContext.TraceMap.AddOrReplace(context.ReturnObject, traceEvent);
                }
            }

            else
            {
                Logger.Trace(() => $"No stored-xss taints detected for value read " +
                               $"of column index {colIndex}.");
            }
        }

        //This methods creates a source trace event in the case that the data read from a command is marked as tainted.
        private AssessTrace CreateSourceEvent(ref DataFlowContext context, string stringValue, TaintedStoredXssResult taintedResult, int columnIndex)
        {
            var tags = new TagRanges();
            // Both tags span index 0 to Length - 1, so for a 5-character value each range is 0 to
            // 4; the caller only gets here when Length is at least 1.
            tags.AddTagRange(0, stringValue.Length - 1, "UNTRUSTED");
            tags.AddTagRange(0, stringValue.Length - 1, "CROSS_SITE");

            var methodSnapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, allowTracked: true, cancelPropagationActions: false);
            methodSnapshot.Return.Tracked = true;

            var assessEvent = AssessEventFactory.CreateCustomEvent(methodSnapshot, null, _rule.MethodSignature, SensorEventType.PROPAGATION, "CREATION", null, "R", _assessContext);
            assessEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
            assessEvent.TagRanges = tags;
            assessEvent.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            assessEvent.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            assessEvent.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            assessEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
            assessEvent.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            assessEvent.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            assessEvent.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;
            return new AssessTrace(assessEvent);
        }
    }
}
