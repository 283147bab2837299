/*
 * Records a database component on the current request's activity when a data-flow rule fires.
 * Execute takes the object at the rule's connection-string location from the flow context, turns
 * it into a string, pairs it with the rule's database type and adds it to the activity. Nothing is
 * recorded when that object or the current activity is missing.
 */
namespace LanlaTra.Inventory;

using Common.Logs;
using Model;
using Model.Http;
using NLog;
using Policy.Tech;
using Sensors.DataFlow;

using System;

public class DatabaseComponentAction : IDataFlowAction
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("DatabaseComponentAction");
    private readonly ComponentDatabaseRule _rule;
    private readonly IRequestContext _requestContext;

    public DatabaseComponentAction(ComponentDatabaseRule rule, IRequestContext requestContext)
    {
        _rule = rule;
        _requestContext = requestContext;
    }

    public void Execute(ref DataFlowContext context)
    {
        if (context.GetSpecifiedObject(_rule.ConnectionStringLocation) is not { } original)
        {
            return;
        }

        if (_requestContext.Current?.Activity is not { } activity)
        {
            return;
        }

        var dbComponent = new DbComponentInfoDTO
        {
            ConnectionString = original.ToString(),
            DbType = _rule.DatabaseType
        };

        activity.AddDbComponent(dbComponent);

        // Only the connection string's length is logged, with -1 when it is null.
        Logger.Trace(() => $"Adding Database event for {dbComponent.DbType}.  Connection String length: {dbComponent.ConnectionString?.Length ?? -1}");
    }
}
