/*
 * Turns a string read from a data reader into a tainted trace when the column it came from was
 * earlier written with cross-site-tagged data. The check runs only for a non-empty string return
 * while the current activity reports Entity Framework technology. The reader instance and the
 * column index go to QueryRepository.GetDataReaderTaint, which depends on
 * PersistentXssCreateSqlDataReader having registered both the reader and the tainted write. On a
 * match, a propagation event is built, tagged over the whole string, annotated with both queries
 * and stored in the trace map under the returned string.
 */
using LanlaTra.Sensors.DataFlow;
using System;
using LanlaTra.Reflection;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Policy;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Model.Events;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using System.Collections.Concurrent;
using LanlaTra.SqlParsers;
using System.Runtime.CompilerServices;
using System.Timers;

namespace EvraRel.Assess.DataFlow.PersistentXSS
{
    public class PersistentXssSelectFromReader : IDataFlowAction
    {
        private readonly IAssessContext _assessContext;

        private readonly IRequestContext _requestContext;

        private readonly ISnapshotCreator _snapshotCreator;

        private readonly TriggerRule _rule;

        private TriggerRule Rule { get { return _rule; } }

        public PersistentXssSelectFromReader(TriggerRule rule, IAgentContext agentContext, ISnapshotCreator snapshotCreator)
        {
            _rule = rule;
            _assessContext = agentContext.Assess;
            _requestContext = agentContext.Request;
            _snapshotCreator = snapshotCreator;
        }

        public void Execute(ref DataFlowContext context)
        {
            if (!string.IsNullOrEmpty(context.ReturnObject as string)
                && _requestContext.Current?.Activity.HasEntityFrameworkTechnology == true)
            {
                // The first call argument is taken as the ordinal of the column being read. It is
                // the index checked against the read query's columns.
                var index = (int)context.ParamArray[0];

                var input = context.ThisObject; // The reader
                try
                {
                    if (QueryRepository.GetDataReaderTaint(input, index, out var taintedColumn, out var readQueryItem, out var writeQueryItem))
                    {
                        var tags = new TagRanges();
                        string result = context.ReturnObject as string;
                        // Both tags span the whole value: for a three-character result the calls
                        // pass 0 and 2.
                        tags.AddTagRange(0, result.Length - 1, "UNTRUSTED");
                        tags.AddTagRange(0, result.Length - 1, "CROSS_SITE");

                        var methodSnapshot =
                            _snapshotCreator.CaptureMethodCall(ref context,
                                Rule.SigInfo, true, false);

                        methodSnapshot.Return.Tracked = true;

                        var assessEvent = AssessEventFactory.CreateCustomEvent(methodSnapshot,
                            null,
                            Rule.MethodSignature,
                            SensorEventType.PROPAGATION,
                            "CREATION",
                            null,
                            "R",
                            _assessContext);

                        assessEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
                        assessEvent.TagRanges = tags;
                        assessEvent.SupplementalData["readQuery"] = readQueryItem.SqlText;
                        // Schema and table are joined with a dot, so "dbo" and "Users" give
                        // "dbo.Users", and an empty schema gives just "Users".
                        assessEvent.SupplementalData["readTable"] = (string.IsNullOrEmpty(taintedColumn.TableSchema)? string.Empty : taintedColumn.TableSchema + ".") + taintedColumn.Table;
                        assessEvent.SupplementalData["readColumn"] = taintedColumn.Name;
                        assessEvent.SupplementalData["columnIndex"] = index.ToString();

                        assessEvent.SupplementalData["writeQuery"] = writeQueryItem.SqlText;
                        // Write time and URL come from the item cached for the write SQL text.
                        // They describe the first request that produced that text, not necessarily
                        // the one whose parameters were tainted.
                        assessEvent.SupplementalData["writeDateTimeUtc"] = writeQueryItem.CreationDate;
                        assessEvent.SupplementalData["writeRequestUrl"] = writeQueryItem.OriginalRequestInfo;
                       

                        var assessTrace = new AssessTrace(assessEvent);
                        // Keying by the returned string object lets later data flow on that string
                        // find the taint. An earlier trace for the same key is replaced.
                        _assessContext.TraceMap.AddOrReplace(context.ReturnObject, assessTrace);
                    }
                }
                catch (Exception)
                {
                    Logging.LogWarning(() => $"Error in {nameof(PersistentXssSelectFromReader)}  Column Index: {index}");
                    throw;
                }
            }
        }
    }
}
