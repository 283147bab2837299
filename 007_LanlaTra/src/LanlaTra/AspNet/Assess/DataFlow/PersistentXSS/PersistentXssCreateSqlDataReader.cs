/*
 * Runs on a SqlCommand call inside requests that use Entity Framework, and feeds QueryRepository.
 * The SQL is parsed once per database key and text. For a write query, each string parameter whose
 * value has a trace tagged CROSS_SITE marks its target column tainted. For any other supported
 * query that returned an object, that object is linked to the parsed query so later reads from it
 * can be checked.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DalteNo.Logs;
using DalteNo.Logs.Logging;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS
{
    public class PersistentXssCreateSqlDataReader : IDataFlowAction
    {
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;

        public PersistentXssCreateSqlDataReader(IAssessContext assessContext, IRequestContext requestContext)
        {
            _assessContext = assessContext;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            // Read before the other checks: a read query is linked only when the call produced a
            // return object.
            bool isReturnPointer = context.ReturnObject != null;
            var sqlCommand = context.ThisObject as SqlCommand;

            if (sqlCommand == null)
            {
                return;
            }

            try
            {
                // Anything but an explicit true, including a missing current request or activity,
                // skips the analysis.
                if (_requestContext.Current?.Activity?.HasEntityFrameworkTechnology != true)
                {
                    return;
                }

                // The database key joins data source and database name with no separator, so
                // server "srv" and database "db" give "srvdb".
                var queryInfo = QueryRepository.GetQueryInfo(sqlCommand.Connection.DataSource + sqlCommand.Connection.Database, sqlCommand.CommandText, _requestContext);
                if (queryInfo.Query.Type == SqlParsers.QueryType.Write)
                {
                    var taintedIndexes = new List<int>();

                    for (int i = 0; i < sqlCommand.Parameters.Count; i++)
                    {
                        // Only non-empty string values are looked up in the trace map; i is the
                        // position in Parameters, later matched against the parsed query's
                        // parameter positions.
                        string value = sqlCommand.Parameters[i].Value as string;
                        if (!string.IsNullOrEmpty(value)
                            && _assessContext.TraceMap.TryGetValue(value, out AssessTrace trace)
                            && trace.TopEvent != null
                            && trace.TopEvent.TagRanges.GetTags().Contains("CROSS_SITE"))
                        {
                            taintedIndexes.Add(i);
                        }
                    }

                    if (taintedIndexes.Count > 0)
                    {
                        GlobalLogger.Trace(() => $"Persistent XSS Write query: {sqlCommand.CommandText}. Parameter count: {sqlCommand.Parameters.Count}. Tainted params: [{string.Join(",", taintedIndexes)}]");
                        QueryRepository.SetTaintedData(queryInfo, taintedIndexes);
                    }
                    else
                    {
                        GlobalLogger.Trace(() => $"Persistent XSS Write query: {sqlCommand.CommandText}. Parameter count: {sqlCommand.Parameters.Count}. Nothing tainted.");
                    }
                }
                else
                {
                    if (isReturnPointer && queryInfo.Query.Type != SqlParsers.QueryType.Unsupported)
                    {
                        GlobalLogger.Trace(() => $"Persistent XSS Read query: {sqlCommand.CommandText}. Parameter count: {sqlCommand.Parameters.Count}.");
                        QueryRepository.SetQueryForDataReader(context.ReturnObject, queryInfo);
                    }
                }
            }
            catch
            {
                // The full SQL text goes only to the debug log, and the error entry carries just
                // the parameter count; the exception is then rethrown.
                GlobalLogger.Debug(() => "PersistentXSSCreateSqlDataReader Error.  Query:" + sqlCommand.CommandText);
                GlobalLogger.Error($"PersistentXSSCreateSqlDataReader Error.  Parameter count: {sqlCommand.Parameters.Count}");

                throw;
            }
        }
    }
}
