/*
 * Runs when a string value is read from a data reader. If the column behind it was earlier written
 * with cross-site-tainted data, it starts a new trace on the returned string. It relies on
 * QueryRepository state built by PersistentXssCreateSqlDataReader (the reader-to-query link and
 * the per-table tainted columns), so the tainted write and the reader creation must come first.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;

namespace EvraRel.DataFlow.PersistentXSS
{
    public class PersistentXssSelectFromReader : IDataFlowAction
    {
        private readonly IAssessContext assess;
        private readonly IRequestContext request;
        private readonly ISnapshotCreator snapshotCreator;
        private readonly TriggerRule _rule;

        private TriggerRule rule
        {
            get
            {
                return this._rule;
            }
        }

        public PersistentXssSelectFromReader(TriggerRule rule, IAgentContext agentContext, ISnapshotCreator snapshotCreator)
        {
            this._rule = rule;
            this.assess = agentContext.Assess;
            this.request = agentContext.Request;
            this.snapshotCreator = snapshotCreator;
        }

        public void Execute(ref DataFlowContext context)
        {
            var s = context.ReturnObject as string;

            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            // This uses != true, so a null Current or Activity also returns here, unlike the
            // writer-side check, which skips only on an explicit false.
            if (request.Current?.Activity?.HasEntityFrameworkTechnology != true)
            {
                // if HasEntityFrameworkTechnology is not true, it will be by the time it reaches SqlConnection so
                // we don't set any taints yet, wait for the SqlConnection level

                return;
            }

            //get index used by GetString or GetNullable<T> methods
            int indexParam = (int)context.ParamArray[0];

            // get currentData reader and find associated query with column it set
            object dataReader = context.ThisObject;

            try
            {
                // Succeeds only when the reader was linked to a read query, the index is within
                // its ReadColumns, and one candidate column's table has that column recorded as
                // tainted. The first match wins.
                if (QueryRepository.GetDataReaderTaint(dataReader, indexParam, out LanlaTra.SqlParsers.SelectedColumn taintedColumn, out QueryInfoItem readQueryInfo, out QueryInfoItem writeQueryInfo))
                {

                    // add a taint range from the 'write sql query'

                    TagRanges tagRange = new TagRanges();
                    // Both tags span the whole value, from 0 to s.Length - 1, e.g. 0 to 4 for
                    // "hello".
                    tagRange.AddTagRange(0, s.Length - 1, "UNTRUSTED");
                    tagRange.AddTagRange(0, s.Length - 1, "CROSS_SITE");

                    // The captured snapshot's return is marked tracked, so the event describes the
                    // returned string.
                    MethodSnapshot returnSnapshot = this.snapshotCreator.CaptureMethodCall(ref context, rule.SigInfo, true, false);
                    returnSnapshot.Return.Tracked = true;

                    AssessEvent topEvent = AssessEventFactory.CreateCustomEvent(returnSnapshot, null, rule.MethodSignature, SensorEventType.PROPAGATION, "CREATION", null, "R", this.assess, null);
                    topEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
                    topEvent.TagRanges = tagRange;


                    //add supplmented data
                    topEvent.SupplementalData["readQuery"] = readQueryInfo.SqlText;
                    // The schema is prefixed only when present: "dbo" and "Posts" give
                    // "dbo.Posts", while an empty schema gives "Posts".
                    topEvent.SupplementalData["readTable"] = (string.IsNullOrEmpty(taintedColumn.TableSchema) ? string.Empty : taintedColumn.TableSchema + ".") + taintedColumn.Table;
                    topEvent.SupplementalData["readColumn"] = taintedColumn.Name;
                    topEvent.SupplementalData["columnIndex"] = indexParam.ToString();

                    topEvent.SupplementalData["writeQuery"] = writeQueryInfo.SqlText;
                    topEvent.SupplementalData["writeDateTimeUtc"] = writeQueryInfo.CreationDate;
                    topEvent.SupplementalData["writeRequestUrl"] = writeQueryInfo.OriginalRequestInfo;

                    AssessTrace trace = new AssessTrace(topEvent);
                    // The trace is keyed by the returned string and replaces any earlier trace for
                    // it, so later lookups by that value, such as the writer-side TraceMap check,
                    // find this event.
                    this.assess.TraceMap.AddOrReplace(context.ReturnObject, trace);
                }
            }
            catch (Exception)
            {
                // Logs only the column index, then rethrows.
                Logging.LogWarning(() => string.Format("Error in PersistentXssSelectFromReader  Column Index: {0}", indexParam));
                throw;
            }

        }
    }
}
