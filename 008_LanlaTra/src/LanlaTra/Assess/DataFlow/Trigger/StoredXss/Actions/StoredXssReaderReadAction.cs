/*
 * Turns a string read from a database column into a new tainted source when the stored-XSS manager
 * reports that the column was written with tainted data by an earlier request. Execute asks the
 * manager about the reader and column index. For a TaintedStoredXssResult it builds a trace whose
 * event covers the whole string with CROSS_SITE and UNTRUSTED tags and carries the read and write
 * details as supplemental data. The trace is stored in the trace map under the string itself, so
 * later lookups of that string find it tracked.
 */
using System;
using System.Data.Common;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.Sql;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Exceptions;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderReadAction : IDataFlowAction
    {
        private readonly TriggerRule _rule;
        private readonly IAssessContext _assessContext;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;

        public StoredXssReaderReadAction(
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
            // Null and empty reads are skipped, since there is nothing to tag.
            if (string.IsNullOrEmpty(stringValue))
            {
                return;
            }

            // The first argument of the read call is taken as the column ordinal; the cast
            // requires it to be a boxed int.
            var columnIndex = (int)context.ParamArray[0];
            var dbReader = context.ThisObject;

            var taintedResult = _manager.OnReadExecuted(dbReader, columnIndex) as TaintedStoredXssResult;
            if (taintedResult == null)
            {
                return;
            }

            // Create source event and track the target string
            var trace = CreateSourceEvent(ref context, stringValue, taintedResult, columnIndex);
            // AddOrReplace means a string that was already tracked now carries only this database
            // source trace.
            _assessContext.TraceMap.AddOrReplace(stringValue, trace);
        }

        private AssessTrace CreateSourceEvent(
            ref DataFlowContext context,
            string stringValue,
            TaintedStoredXssResult taintedResult,
            int columnIndex)
        {
            var tagRanges = new TagRanges();

            // Tag it as cross site since the source was from previous request
            tagRanges.AddTagRange(0, stringValue.Length - 1, "CROSS_SITE");
            // Both ranges span from 0 to Length - 1, so a 5-character value is tagged over
            // positions 0 through 4.
            tagRanges.AddTagRange(0, stringValue.Length - 1, "UNTRUSTED");

            // capture the $location and $source
            var snapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, false);

            // Must specify that we are tracking since we are adding manually
            snapshot.Return.Tracked = true;

            // Create custom event with custom tag ranges to create a trace
            var e = AssessEventFactory.CreateCustomEvent(
                snapshot: snapshot,
                frames: null,
                methodSignature: _rule.MethodSignature,
                activityMask: Common.Model.SensorEventType.PROPAGATION,
                internalMethodTag: "CREATION",
                null,
                "R",
                _assessContext,
                null);

            // Marks the event as coming from a tainted database read rather than from the current
            // request.
            e.InputOriginSourceType = Common.TeamServerMessages.Finding.Event.InputOriginSourceType.TAINTED_DATABASE;

            e.TagRanges = tagRanges;
            e.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            e.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            e.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            e.SupplementalData["columnIndex"] = columnIndex.ToString();
            e.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            e.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            e.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;

            var trace = new AssessTrace(e);

            return trace;
        }
    }
}
