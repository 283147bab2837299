/*
 * Hooks the creation of a database reader so the stored-XSS manager can link what is later read
 * through that reader to the request URL, command text and connection. It acts only inside a
 * request, only when the call returned a DbDataReader, and only when the called object is a
 * DbCommand with command text. It also passes the names of command parameters whose string values
 * carry a CROSS_SITE tag, which lets the manager tell which stored values came from tainted input.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderCreatedAction : IDataFlowAction
    {
        private readonly IStoredXssManager _manager;
        private readonly IRequestContext _requestContext;
        private readonly IAssessContext _assessContext;

        public StoredXssReaderCreatedAction(
            IStoredXssManager manager,
            IRequestContext requestContext,
            IAssessContext assessContext)
        {
            _manager = manager;
            _requestContext = requestContext;
            _assessContext = assessContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            ProcessExecuteReader(context.ReturnObject, context.ThisObject);
        }

        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject)
        {
            if (_requestContext.Current == null)
            {
                return;
            }

            var url = _requestContext.Current?.Uri;

            var reader = contextReturnObject as DbDataReader;
            if (reader == null)
            {
                return;
            }

            var dbCommand = contextThisObject as DbCommand;
            if (dbCommand == null || dbCommand.CommandText == null || url == null)
            {
                return;
            }

            var connectionString = dbCommand.Connection.ConnectionString;
            var sqlText = dbCommand.CommandText;
            // GetTaintedDbParameterNames is a lazy iterator, so the trace-map lookups run only
            // when the manager enumerates the result, and they run again on each enumeration.
            var taintedParameters = GetTaintedDbParameterNames(dbCommand);

            _manager.OnCommandExecuted(
                dbReader: reader,
                connectionString: connectionString,
                commandText: sqlText,
                dataReaderType: dbCommand.GetType(),
                taintedDbParameters: taintedParameters,
                readUrl: url);
        }

        private IEnumerable<string> GetTaintedDbParameterNames(DbCommand dbCommand)
        {
            if (dbCommand == null)
            {
                yield break;
            }

            foreach (DbParameter dbParameter in dbCommand.Parameters)
            {
                // Only string parameter values can be matched in the trace map; null, empty and
                // non-string values are skipped.
                var value = dbParameter.Value as string;
                if (value == null || string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (!_assessContext.TraceMap.TryGetValue(value, out var trace))
                {
                    continue;
                }

                var topEvent = trace.TopEvent;
                if (topEvent == null)
                {
                    continue;
                }

                // A tracked value counts only if its top event carries the CROSS_SITE tag; for
                // example, a parameter whose top event has only UNTRUSTED is not reported.
                if (!topEvent.TagRanges.GetTags().Contains("CROSS_SITE"))
                {
                    continue;
                }

                yield return dbParameter.ParameterName;
            }
        }
    }
}
