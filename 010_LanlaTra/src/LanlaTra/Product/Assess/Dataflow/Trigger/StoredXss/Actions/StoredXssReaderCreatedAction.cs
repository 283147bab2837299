/*
 * Runs after a DbCommand returns a DbDataReader and reports the command to the stored XSS manager.
 * The report includes the connection string, the command's concrete type, the current request URL
 * and the names of parameters whose string values are tracked with the XSS tag. Nothing is
 * reported outside a request, or when the receiver and return value are not a DbCommand and a
 * DbDataReader.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions
{
    /// <summary>
    /// Encapsulates the behavior that occurs when an IDataReader is created.
    /// </summary>
    public class StoredXssReaderCreatedAction : IDataflowAction
    {
        private readonly IStoredXssManager _manager;
        private readonly IThreadDataContainer _threadDataContainer;

        public StoredXssReaderCreatedAction(IStoredXssManager manager, IThreadDataContainer threadDataContainer)
        {
            _manager = manager;
            _threadDataContainer = threadDataContainer;
        }

        public void Execute(ref DataflowContext context)
        {
            ProcessExecuteReader(context.ReturnObject, context.ThisObject);
        }

        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject)
        {
            var connectionString = string.Empty;
            IEnumerable<string> taintedParamNames = null;

            RequestData request = _threadDataContainer.ThreadData.Request;
            var requestUrl = request != null ? request.Uri : null;

            var dataReader = contextReturnObject as DbDataReader;
            var dbCommand = contextThisObject as DbCommand;
            var commandText = dbCommand?.CommandText;

            if (dataReader == null || dbCommand == null || commandText == null || requestUrl == null)
                return;

            connectionString = dbCommand.Connection.ConnectionString;
            // GetTaintedDbParameterNames is an iterator, so no parameter is inspected here. The
            // scan runs when the manager enumerates the result and repeats on each enumeration.
            taintedParamNames = GetTaintedDbParameterNames(dbCommand);

            _manager.OnCommandExecuted(dataReader, connectionString, commandText, dbCommand.GetType(), taintedParamNames, requestUrl);
        }

        private IEnumerable<string> GetTaintedDbParameterNames(DbCommand dbCommand)
        {
            var threadData = _threadDataContainer.ThreadData;

            foreach (DbParameter parameter in dbCommand.Parameters)
            {
                // Only string-valued parameters are checked, because the trace map is looked up by
                // the value itself. Numbers, nulls and empty strings are skipped.
                var paramValue = parameter.Value as string;
                if (paramValue == null || string.IsNullOrEmpty(paramValue))
                    continue;

                var traceMap = threadData.AssessContext?.TraceMap;
                if (traceMap == null || !traceMap.TryGetValue(paramValue, out AssessTrace paramTrace))
                    continue;
                var paramTags = paramTrace.TopEvent.TagRanges?.GetTags();
                // A parameter counts as tainted only when its trace's tags include Xss; Untrusted
                // alone is not enough.
                if (paramTags == null || !paramTags.Contains(EventTag.Xss))
                    continue;

                yield return parameter.ParameterName;
            }
        }
    }
}
