/*
 * Records a database component on the current request's activity. It reads a connection-string
 * object from the data-flow context at the location the rule names, tags it with the rule's
 * database type, and adds it to the activity. If either the object or the current activity is
 * missing, the call does nothing.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Tech;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Inventory
{
    public class DatabaseComponentAction : IDataFlowAction
    {
        private readonly ComponentDatabaseRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly ILogger Logger = NLogManager.CreateLogger("DatabaseComponentAction");

        public DatabaseComponentAction(ComponentDatabaseRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            var connectionStringObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);

            if (connectionStringObject == null)
                return;

            var requestData = _requestContext.Current;
            if (requestData?.Activity == null)
                return;

            var dbComponent = new DbComponentInfoDTO
            {
                ConnectionString = connectionStringObject.ToString(),
                DbType = _rule.DatabaseType
            };

            requestData.Activity.AddDbComponent(dbComponent);

            // Only the connection string's length is logged, or -1 when it is null.
            Logger.Trace(() => $"Adding Database event for {dbComponent.DbType}.  Connection String length: {dbComponent.ConnectionString?.Length ?? -1}");
        }
    }
}
