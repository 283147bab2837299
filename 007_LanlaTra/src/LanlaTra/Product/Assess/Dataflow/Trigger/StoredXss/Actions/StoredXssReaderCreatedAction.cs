/*
 * Runs after a database command produces a data reader. When the call happens during an HTTP
 * request, it reports the reader, connection string, command text, command type and request URL to
 * the stored XSS manager. It also reports the names of parameters whose string values match
 * XSS-tagged traces in the thread's trace map.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using HttpRequest = LanlaTra.Model.Http.RequestData;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderCreatedAction : IDataFlowAction
    {
        public StoredXssReaderCreatedAction(IStoredXssManager manager, IThreadDataContainer threadDataContainer)
        {
            _manager = manager;
            _threadDataContainer = threadDataContainer;
        }

        public void Execute(ref DataFlowContext context)
        {
            ProcessExecuteReader(context.ReturnObject, context.ThisObject);
        }

        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject)
        {
            var connectionString = default(string);
            var parameterNames = default(IEnumerable<string>);

            var httpRequest = _threadDataContainer.ThreadData.Request;
            var url = httpRequest != null ? httpRequest.Uri : null;

            var dbCommand = contextThisObject as DbCommand;
            var dbDataReader = contextReturnObject as DbDataReader;
            var commandText = dbCommand?.CommandText;

            // All four values must be present, so a command run outside a request, or a return
            // value that is not a DbDataReader, is ignored.
            if (dbDataReader != null && dbCommand != null && commandText != null && url != null)
            {
                connectionString = dbCommand.Connection.ConnectionString;
                // GetTaintedDbParameterNames is an iterator, so the parameter scan runs only when
                // the manager enumerates the result, and runs again each time it does.
                parameterNames = GetTaintedDbParameterNames(dbCommand);

                _manager.OnCommandExecuted(dbDataReader, connectionString, commandText, dbCommand.GetType(), parameterNames, url);
            }
        }

        private IEnumerable<string> GetTaintedDbParameterNames(DbCommand dbCommand)
        {
            var threadData = _threadDataContainer.ThreadData;

            foreach (DbParameter parameter in dbCommand.Parameters)
            {
                if (!(parameter.Value is string text) || string.IsNullOrEmpty(text))
                {
                    continue;
                }

                if (!(threadData.AssessContext?.TraceMap is ITraceMap traceMap))
                {
                    continue;
                }

                if (!traceMap.TryGetValue(text, out var trace))
                {
                    continue;
                }

                // Only a trace whose top event carries the Xss tag counts; null tag ranges give
                // null here, which the check below treats as not tagged.
                var hasXssTag = trace.TopEvent.TagRanges?.GetTags().Contains(EventTag.Xss);

                if (hasXssTag != true)
                {
                    continue;
                }

                yield return parameter.ParameterName;
            }
        }

        private readonly IStoredXssManager _manager;
        private readonly IThreadDataContainer _threadDataContainer;
    }
}
