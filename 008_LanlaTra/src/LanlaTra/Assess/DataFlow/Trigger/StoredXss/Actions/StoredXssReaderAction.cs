using DalteNo.Exceptions;
using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using DalteNo;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    /// <summary>
    /// Receives the result of a query executed by a DbCommand
    /// and marks the return value as tainted if it matches the value
    /// of a writer command.
    /// </summary>
    public class StoredXssReaderAction : IDataFlowAction
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("StoredXssReaderAction");
        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;

        public StoredXssReaderAction(
            TriggerRule rule,
            IAssessContext assessContext,
            ISnapshotCreator snapshotCreator,
            IStoredXssManager manager)
        {
            _rule = rule;
            _assessContext = assessContext;
            _snapshotCreator = snapshotCreator;
            _manager = manager;
        }

        public void Execute(ref DataFlowContext context)
        {
            var stringValue = context.ReturnObject as string;
            if (stringValue == null || string.IsNullOrEmpty(stringValue))
            {
                return;
            }

            var dataReader = context.ThisObject;
            var columnIndex = (int)context.ParamArray[0];
            var result = _manager.OnReadExecuted(dataReader, columnIndex);
            if (!(result is TaintedStoredXssResult taintedResult))
            {
                Logger.Trace(() => $"No stored-xss taints detected for value read of column index {columnIndex}.");
                return;
            }

            Logger.Trace(() => $"The column at index {columnIndex} ('{taintedResult.TaintedColumnName}') is considered tainted via stored-xss, " +
                               $"sourcing value.");
            var evt = CreateSourceEvent(ref context, stringValue, taintedResult, columnIndex);
            _assessContext.TraceMap.AddOrReplace(context.ReturnObject, evt);
        }

        private AssessTrace CreateSourceEvent(
            ref DataFlowContext context,
            string stringValue,
            TaintedStoredXssResult taintedResult,
            int columnIndex)
        {
            var tagRanges = new TagRanges();
            tagRanges.AddTagRange(0, stringValue.Length - 1, "UNTRUSTED");
            tagRanges.AddTagRange(0, stringValue.Length - 1, "CROSS_SITE");

            var snapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, false);
            snapshot.Return.Tracked = true;
            var telrarioEvent = AssessEventFactory.CreateCustomEvent(snapshot, source: null, _rule.MethodSignature,
                                                                     SensorEventType.PROPAGATION, "CREATION", null, "R",
                                                                     _assessContext);
            
            telrarioEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
            telrarioEvent.TagRanges = tagRanges;
            telrarioEvent.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            telrarioEvent.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            telrarioEvent.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            telrarioEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
            telrarioEvent.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            telrarioEvent.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            telrarioEvent.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;
            return new AssessTrace(telrarioEvent);
        }
    }
}
