/*
 * Sources tainted data read back from a database when a column's value is fetched from a reader.
 * Execute asks the stored XSS manager whether the column at the requested index of this reader was
 * filled from tainted input. If so, it builds a creation event that marks the whole returned
 * string as untrusted and cross-site, and records that event in the trace map. The event also
 * carries the read and write SQL, table, column and write details from the manager's result, so
 * both the read and the earlier write are recorded on it.
 */
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;

public class StoredXssReaderAction : IDataFlowAction
{
    /// <summary>
    /// Rule whose signature and signature info describe the hooked read method in the created
    /// event.
    /// </summary>
    private readonly TriggerRule      _rule;
    private readonly IAssessContext   _assessContext;
    private readonly ISnapshotCreator _snapshotCreator;
    private readonly IStoredXssManager _manager;

    public StoredXssReaderAction(TriggerRule rule,
                                 IAssessContext assessContext,
                                 ISnapshotCreator snapshotCreator,
                                 IStoredXssManager manager)
    {
        _rule            = rule;
        _assessContext   = assessContext;
        _snapshotCreator = snapshotCreator;
        _manager         = manager;
    }

    /// <summary>
    /// Only non-empty string return values are sourced; nulls, other types and "" leave the trace
    /// map untouched.
    /// </summary>
    public void Execute(ref DataFlowContext context)
    {
        if (context.ReturnObject is not string stringValue)
            return;

        StoredXssResult result = null;

        if (string.IsNullOrEmpty(stringValue))
            return;

        // Parameter 0 must be a boxed int column index, and the reader itself is passed as the
        // object the manager tracks.
        var columnIndex = (int)context.ParamArray[0];

        var thisObject = context.ThisObject;

        // Only a TaintedStoredXssResult leads to a source event; any other result is just logged.
        result = _manager.OnReadExecuted(thisObject, columnIndex);

        if (result is TaintedStoredXssResult taintedResult)
        {
            Logger.Trace(() => string.Format("The column at index {0} ('{1}') is considered tainted via stored-xss, ",
                                             columnIndex,
                                             taintedResult.TaintedColumnName)
                             + "sourcing value.");

            AssessTrace trace = CreateSourceEvent(ref context, stringValue, taintedResult, columnIndex);

            // AddOrReplace keys on the returned string, so any existing trace for that object is
            // replaced by the new source event.
            _assessContext.TraceMap
                          .AddOrReplace(context.ReturnObject, trace);
        }
        else
        {
            Logger.Trace(() => string.Format("No stored-xss taints detected for value read of column index {0}.",
                                             columnIndex));
        }
    }

    private AssessTrace CreateSourceEvent(ref DataFlowContext context,
                                            string stringValue,
                                            TaintedStoredXssResult taintedResult,
                                            int columnIndex)
    {
        // Both tags cover every character: a 5 character value gets ranges 0 through 4. The empty
        // string has already been ruled out, so the end is never negative.
        var tagRanges = new TagRanges();
        tagRanges.AddTagRange(0, stringValue.Length - 1, "UNTRUSTED");
        tagRanges.AddTagRange(0, stringValue.Length - 1, "CROSS_SITE");

        var method = _snapshotCreator.CaptureMethodCall(ref context,
                                                        _rule.SigInfo,
                                                        true,
                                                        false);
        // Marks the captured return value as tracked, since it is the object that now carries the
        // tags.
        method.Return.Tracked = true;

        AssessEvent assessEvent = AssessEventFactory.CreateCustomEvent(method,
                                                                       null,
                                                                       _rule.MethodSignature,
                                                                       SensorEventType.METHOD,
                                                                       "CREATION",
                                                                       null,
                                                                       "R",
                                                                       _assessContext);

        // Database origin plus the read and write context taken from the tainted result, with the
        // column index stored as text.
        assessEvent.InputOriginSourceType                            = InputOriginSourceType.DATABASE;
        assessEvent.TagRanges                                        = tagRanges;
        assessEvent.SupplementalData["readQuery"]                    = taintedResult.ReadSqlText;
        assessEvent.SupplementalData["readTable"]                    = taintedResult.TaintedTableFullName;
        assessEvent.SupplementalData["readColumn"]                   = taintedResult.TaintedColumnName;
        assessEvent.SupplementalData["columnIndex"]                  = columnIndex.ToString();
        assessEvent.SupplementalData["writeQuery"]                   = taintedResult.WriteSqlText;
        assessEvent.SupplementalData["writeDateTimeUtc"]             = taintedResult.WriteTimestamp;
        assessEvent.SupplementalData["writeRequestUrl"]              = taintedResult.WriteRequestUrl;

        return new AssessTrace(assessEvent);
    }

    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("StoredXssReaderAction");
}
