/*
 * Records a database component on the current request's activity during a data-flow step. It reads
 * the connection string from the location the rule names, pairs it with the rule's database type
 * and adds the result to the activity.
 */
namespace LanlaTra.Sensors.Inventory
{
    using Common.Logs;
    using Common.Policy.Tech;
    using Common.SensorsMessages;
    using Common.Service;
    using DataFlow;
    using Model;
    using NLog;

    public class DatabaseComponentAction : IDataFlowAction
    {
        private readonly ComponentDatabaseRule rule;
        private readonly IRequestContext requestContext;

        public DatabaseComponentAction(ComponentDatabaseRule rule, IRequestContext requestContext)
        {
            this.rule = rule;
            this.requestContext = requestContext;
        }


        public void Execute(ref DataFlowContext context)
        {
            // Any object at that location is accepted, and its ToString text becomes the stored
            // connection string.
            object connString = context.GetSpecifiedObject(rule.ConnectionStringLocation) as object;

            if (connString == null)
                return;

            RequestContext current = requestContext.Current;

            // Without a current request or activity there is nowhere to record, so nothing is
            // added or logged.
            if (current?.Activity == null)
            {
                return;
            }

            DbComponentInfoDTO info = new DbComponentInfoDTO
            {
                ConnectionString = connString.ToString(),
                DbType = rule.DatabaseType
            };

            current.Activity.AddDbComponent(info);

            Logging.LogVerbose(() => "Adding Database event for " + info.DbType);
        }
    }
}
