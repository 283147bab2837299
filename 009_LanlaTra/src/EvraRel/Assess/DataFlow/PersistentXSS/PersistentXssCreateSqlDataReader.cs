/*
 * Watches SQL commands as they produce data readers and records persistent cross-site scripting
 * taint in QueryRepository. Each SqlCommand is looked up by its connection's data source plus
 * database name and its SQL text. For a write query, its string parameters are checked against the
 * assess trace map for a CROSS_SITE tag, and the tainted parameter positions are stored against
 * the written columns. For a read query that returned an object, that object is registered so
 * PersistentXssSelectFromReader can match later column reads. Work happens only when the current
 * activity reports Entity Framework technology.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using LanlaTra.SqlParsers;

namespace EvraRel.Assess.DataFlow.PersistentXSS
{
    public class PersistentXssCreateSqlDataReader : IDataFlowAction
    {
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;

        public PersistentXssCreateSqlDataReader(IAgentContext agentContext)
        {
            _assessContext = agentContext.Assess;
            _requestContext = agentContext.Request;
        }

        /// <summary>
        /// Only a SqlCommand as the instrumented instance is handled. isReturn limits read-query
        /// registration to calls that actually yielded a reader object.
        /// </summary>
        public void Execute(ref DataFlowContext context)
        {
            var isReturn = context.ReturnObject != null;

            if (context.ThisObject is SqlCommand cmd)
            {
                // Protect against ORMs causing double analysis of the sqls
                if (_requestContext.Current?.Activity?.HasEntityFrameworkTechnology != true)
                    return;

                try
                {
                    // The database key is a plain concatenation, so data source "srv" and database
                    // "Shop" give "srvShop". Each key and SQL text pair is analyzed once and then
                    // served from the cache.
                    var queryInfo = QueryRepository.GetQueryInfo(cmd.Connection.DataSource + cmd.Connection.Database, cmd.CommandText, _requestContext);
                    if (queryInfo.Query.Type == QueryType.Write)
                    {
                        var taintedIndexes = new List<int>();
                        for (var i = 0; i < cmd.Parameters.Count; i++)
                        {
                            // Non-string, null and empty values are skipped, so only string
                            // parameters can be marked. Indexes are positions in cmd.Parameters:
                            // tainted parameters 0 and 2 give [0,2].
                            var value = cmd.Parameters[i].Value as string;
                            if (string.IsNullOrEmpty(value))
                                continue;

                            if (_assessContext.TraceMap.TryGetValue(value, out var trace))
                            {
                                var topEvent = trace.TopEvent;
                                if (topEvent != null && topEvent.TagRanges.GetTags().Contains("CROSS_SITE"))
                                    taintedIndexes.Add(i);
                            }
                        }

                        if (taintedIndexes.Count > 0)
                        {
                            Logging.LogVerbose(() => $"Persistent XSS Write query: {cmd.CommandText}. Parameter count: {cmd.Parameters.Count}. Tainted params: [{string.Join(",", taintedIndexes)}]");
                            QueryRepository.SetTaintedData(queryInfo, taintedIndexes);
                        }
                        else
                        {
                            Logging.LogVerbose(() => $"Persistent XSS Write query: {cmd.CommandText}. Parameter count: {cmd.Parameters.Count}. Nothing tainted.");
                        }
                    }
                    else if (isReturn)
                    {
                        if (queryInfo.Query.Type == QueryType.Read)
                        {
                            Logging.LogVerbose(() => $"Persistent XSS Read query: {cmd.CommandText}. Parameter count: {cmd.Parameters.Count}.");
                            QueryRepository.SetQueryForDataReader(context.ReturnObject, queryInfo);
                        }
                    }
                }
                catch
                {
                    // The SQL text is logged only at verbose level, and the exception is rethrown
                    // unchanged.
                    if (Logging.LogLevel >= LogLevel.Verbose)
                        Logging.LogError(() => $"PersistentXSSCreateSqlDataReader Error.  Query:{cmd.CommandText}, Parameter count: {cmd.Parameters.Count}");
                    else
                        Logging.LogError(() => $"PersistentXSSCreateSqlDataReader Error.  Parameter count: {cmd.Parameters.Count}");
                    throw;
                }
            }
        }
    }
}
