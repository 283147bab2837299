/*
 * Handles the object a SqlCommand returns (ThisObject is the command, ReturnObject its result) to
 * record data for persistent XSS tracking. For write queries it finds which string parameters
 * carry CROSS_SITE-tagged traces and records them in QueryRepository against the written columns.
 * For read queries it ties the returned reader to the parsed query, so
 * PersistentXssSelectFromReader can later map a read column back to a tainted write.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;
using LanlaTra.SqlParsers;

namespace EvraRel.DataFlow.PersistentXSS
{
    public class PersistentXssCreateSqlDataReader : IDataFlowAction
    {
        private readonly IAssessContext assess;
        private readonly IRequestContext request;

        public PersistentXssCreateSqlDataReader(IAgentContext agentContext)
        {
            this.assess = agentContext.Assess;
            this.request = agentContext.Request;
        }

        public void Execute(ref DataFlowContext context)
        {
            // Without a returned object there is no reader to associate, so nothing is recorded.
            if (context.ReturnObject == null)
            {
                return;
            }

            var sqlCommand = context.ThisObject as SqlCommand;
            if (sqlCommand == null)
            {
                return;
            }

            // This compares with == false, so a missing Current or Activity gives null and
            // processing continues. Only an explicit false defers to the SqlConnection level.
            if (request.Current?.Activity?.HasEntityFrameworkTechnology == false)
            {
                // if HasEntityFrameworkTechnology is not true, which it isn't at this point since it gets set by SqlClient (technology) - 
                // it's HasEntityFrameworkTechnology property is marked true when this method is called by a stack of SqlConnection 
                // and EntityFramework methods, so we don't set any keys or taints yet, and wait for the SqlConnection level

                return;
            }

            try
            {
                // The database key joins DataSource and Database with no separator, e.g. "srv" and
                // "Shop" give "srvShop". The parsed query is cached per key and command text.
                var info = QueryRepository.GetQueryInfo(sqlCommand.Connection.DataSource + sqlCommand.Connection.Database, sqlCommand.CommandText, this.request);

                if (info.Query.Type == QueryType.Write)
                {
                    AssessTrace trace = null;
                    List<int> taintedParams = new List<int>();
                    // Parameter positions are recorded, not names. For example, values "<b>"
                    // (traced with CROSS_SITE), 5 and "" give [0], because non-strings and empty
                    // strings are skipped and traces are looked up by the string value itself.
                    for (var i = 0; i < sqlCommand.Parameters.Count; i++)
                    {
                        var paramValue = sqlCommand.Parameters[i].Value as string;
                        if (!string.IsNullOrEmpty(paramValue))
                        {
                            if (assess.TraceMap.TryGetValue(paramValue, out trace))
                            {
                                var topEvent = trace.TopEvent;
                                if (topEvent != null)
                                {
                                    if (topEvent.TagRanges.GetTags().Contains("CROSS_SITE"))
                                    {
                                        taintedParams.Add(i);
                                    }
                                }
                            }
                        }
                    }

                    if (taintedParams.Count > 0)
                    {
                        Logging.LogVerbose(() => string.Format("Persistent XSS Write query: {0}. Parameter count: {1}. Tainted params: [{2}]", sqlCommand.CommandText, sqlCommand.Parameters.Count, string.Join(",", taintedParams) ));
                        // SetTaintedData maps each recorded index to a written column through the
                        // parsed UpdatedColumns.
                        QueryRepository.SetTaintedData(info, taintedParams);
                    }
                    else
                    {
                        Logging.LogVerbose(() => string.Format("Persistent XSS Write query: {0}. Parameter count: {1}. Nothing tainted.", sqlCommand.CommandText, sqlCommand.Parameters.Count));
                    }
                }
                else if (QueryRepository.GetQueryForDataReader(context.ReturnObject) == null && info.Query.Type != QueryType.None)
                {
                    Logging.LogVerbose(() => string.Format("Persistent XSS Read query: {0}. Parameter count: {1}.", sqlCommand.CommandText, sqlCommand.Parameters.Count));
                    // A reader that is already associated keeps its query. Otherwise a read query
                    // that is not None gets linked, so later column reads can be traced back to
                    // it.
                    QueryRepository.SetQueryForDataReader(context.ReturnObject, info);
                }
            }
            catch
            {
                // Command text goes into the error log only at Debug level or lower, and the
                // exception is rethrown after logging.
                if (Logging.LogLevel <= LogLevel.Debug)
                {
                    Logging.LogError(() => string.Format("PersistentXSSCreateSqlDataReader Error.  Query:{0}, Parameter count: {1}", sqlCommand.CommandText, sqlCommand.Parameters.Count));
                }
                else
                {
                    Logging.LogError(() => string.Format("PersistentXSSCreateSqlDataReader Error.  Parameter count: {0}", sqlCommand.Parameters.Count));
                }

                throw;
            }
        }
    }
}
