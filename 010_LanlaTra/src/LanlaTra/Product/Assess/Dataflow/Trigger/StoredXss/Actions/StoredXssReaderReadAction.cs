/*
 * Turns a string read from a DbDataReader column into a new tainted source when the stored XSS
 * manager reports that column as holding tainted data. The reader object is passed to the manager
 * with the column index, as in the creation and GetName actions, and only a TaintedStoredXssResult
 * produces an event. The event is stored in the thread's trace map under the string value. Later
 * dataflow checks that look that string up find it tagged untrusted and XSS across its whole
 * length.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Model;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions
{
    /// <summary>
    /// Encapsulates the behavior that occurs when an IDataReader is accessed for data.
    /// </summary>
    public class StoredXssReaderReadAction : IDataflowAction
    {
        private readonly TriggerRule _rule;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStoredXssManager _manager;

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

        public void Execute(ref DataflowContext context)
        {
            var stringValue = context.ReturnObject as string;
            if (string.IsNullOrEmpty(stringValue))
                return;

            // The column ordinal is the first argument and is handed to the manager together with
            // the reader instance, as the GetName action does with OnGetName.
            var columnIndex = (int)context.ParamArray[0];
            object dataReader = context.ThisObject;

            // Any other result type, or null, becomes null through the as cast and leaves the
            // string untracked.
            var taintedResult = _manager.OnReadExecuted(dataReader, columnIndex) as TaintedStoredXssResult;
            if (taintedResult == null)
                return;

            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap == null)
                return;

            var traceEvent = CreateSourceEvent(ref context, stringValue, taintedResult, columnIndex);
            // AddOrReplace overwrites any trace already stored under this key, so the database
            // origin takes precedence over an earlier trace.
            traceMap.AddOrReplace(stringValue, traceEvent);
        }

        private AssessTrace CreateSourceEvent(ref DataflowContext context, string stringValue, TaintedStoredXssResult taintedResult, int columnIndex)
        {
            // Generate the event
            var snapshot = _snapshotCreator.CaptureMethodCall(ref context, _rule.SigInfo, true, false);

            // Mark the returned value as tracked when present
            if (snapshot.Return != null)
            {
                snapshot.Return.Tracked = true;
            }

            // Build the tracked value tag ranges
            var tagRanges = new TagRanges();
            // Both tags span positions 0 through Length - 1, the whole value; for "abc" that is 0
            // to 2. Empty strings never get here because Execute returns on them first.
            tagRanges.AddTagRange(0, stringValue.Length - 1, EventTag.Untrusted);
            tagRanges.AddTagRange(0, stringValue.Length - 1, EventTag.Xss);

            // Use the source rule
            var topEvent = AssessEventFactory.CreateCustomEvent(
                snapshot, 
                null, 
                _rule.MethodSignature, 
                SensorEventType.PROPAGATION, 
                "CREATION", 
                null, 
                "R",
                _eventIdProvider);
            topEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
            topEvent.TagRanges = tagRanges;
            // These entries pair where the value was read (query, table, column, ordinal) with
            // where it was written (query, UTC time, request URL), all taken from the manager's
            // result.
            topEvent.SupplementalData["readQuery"] = taintedResult.ReadSqlText;
            topEvent.SupplementalData["readTable"] = taintedResult.TaintedTableFullName;
            topEvent.SupplementalData["readColumn"] = taintedResult.TaintedColumnName;
            topEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
            topEvent.SupplementalData["writeQuery"] = taintedResult.WriteSqlText;
            topEvent.SupplementalData["writeDateTimeUtc"] = taintedResult.WriteTimestamp;
            topEvent.SupplementalData["writeRequestUrl"] = taintedResult.WriteRequestUrl;

            return new AssessTrace(topEvent);
        }
    }
}
