/*
 * Registers a reader returned by a database command with the stored XSS manager. Along with it go
 * the command's connection string, SQL text, command type, the current request URI and the names
 * of its parameters that carry cross-site tags. Calls with no reader, no DbCommand, no SQL text or
 * no current request are ignored.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using LanlaTra.Model.Trace;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;

public class StoredXssReaderCreatedAction : IDataFlowAction
{
    private readonly IStoredXssManager _manager;
    private readonly IRequestContext   _requestContext;
    private readonly IAssessContext    _assessContext;

    public StoredXssReaderCreatedAction(IStoredXssManager manager,
                                        IRequestContext requestContext,
                                        IAssessContext assessContext)
    {
        _manager = manager;
        _requestContext = requestContext;
        _assessContext = assessContext;
    }

    public void Execute(ref DataFlowContext context)
    {
        var requestUri = _requestContext.Current?.Uri;

        var returnObject = context.ReturnObject;

        if (returnObject == null)
            return;

        if (context.ThisObject is not DbCommand dbCommand)
            return;

        var sqlText = dbCommand.CommandText;

        if (sqlText == null || requestUri == null)
            return;

        var connectionString = dbCommand.Connection.ConnectionString;

        var taintedDbParameterNames = GetTaintedDbParameterNames(dbCommand);

        _manager.OnCommandExecuted(returnObject, connectionString, sqlText, dbCommand.GetType(), taintedDbParameterNames, requestUri);
    }

    /// <summary>
    /// A parameter's name is yielded only if its value is a non-empty string with a trace in the
    /// trace map whose top event has the CROSS_SITE tag. The iterator is lazy, so these checks run
    /// only as the manager enumerates the result.
    /// </summary>
    private IEnumerable<string> GetTaintedDbParameterNames(DbCommand dbCommand)
    {
        foreach (DbParameter dbParameter in dbCommand.Parameters)
        {
            if (dbParameter.Value is not string stringParameterValue)
                continue;

            if (string.IsNullOrEmpty(stringParameterValue))
                continue;

            if (!_assessContext.TraceMap.TryGetValue(stringParameterValue, out var trace))
                continue;

            AssessEvent lastEvent = trace.TopEvent;
            if (lastEvent != null && lastEvent.TagRanges.GetTags().Contains("CROSS_SITE"))
                yield return dbParameter.ParameterName;
        }
    }
}
