/*
 * Records a database component on the current request's activity when a data flow reaches a
 * database rule. It reads the connection string from the location the rule names in the data flow
 * context, pairs it with the rule's database type and hands the result to the activity. Nothing is
 * added when the object, the request or its activity is missing.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Inventory
{
    public class DatabaseComponentAction : IDataFlowAction
    {
        private readonly Policy.Tech.ComponentDatabaseRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(DatabaseComponentAction));

        public DatabaseComponentAction(Policy.Tech.ComponentDatabaseRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            // Any object found here is turned into text with ToString, so it does not need to be a
            // string already.
            var connectionStringObj = context.GetSpecifiedObject(_rule.ConnectionStringLocation);

            if (connectionStringObj == null)
            {
                return;
            }

            var requestData = _requestContext.Current;
            switch (requestData)
            {
                case null:
                    return;
            }

            switch (requestData.Activity)
            {
                case null:
                    return;
            }

            var dbComponent = new DbComponentInfoDTO
            {
                ConnectionString = connectionStringObj.ToString(),
                DbType = _rule.DatabaseType
            };
            requestData.Activity.AddDbComponent(dbComponent);
            // Only the connection string's length goes to the trace, and -1 stands for a null
            // string.
            Logger.Trace(() => $"Adding Database event for {dbComponent.DbType}.  Connection String length: {dbComponent.ConnectionString?.Length ?? -1}");
        }
    }
}
