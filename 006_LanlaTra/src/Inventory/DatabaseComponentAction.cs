/*
 * Records a database component on the current request's activity when a data-flow rule fires.
 * Execute reads the object at the rule's connection-string location in the data-flow context. It
 * returns quietly when that object or the current activity is missing. Otherwise it adds the
 * object's text together with the rule's database type.
 */
using DalteNo.Logs;
using DalteNo.Policy.Tech;
using DalteNo.SensorsMessages;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
    public class DatabaseComponentAction : IDataFlowAction
    {
        private readonly ComponentDatabaseRule _rule;
        private readonly IRequestContext _requestContext;

        public DatabaseComponentAction(ComponentDatabaseRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The connection string may be any object; only its ToString result is kept, so its
            // type is never checked.
            object connectionStringObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            if (connectionStringObject == null)
            {
                return;
            }

            RequestContext requestContext = _requestContext.Current;
            if (requestContext?.Activity == null)
            {
                return;
            }

            DbComponentInfoDTO dbComponent = new DbComponentInfoDTO
            {
                ConnectionString = connectionStringObject.ToString(),
                DbType = _rule.DatabaseType
            };

            requestContext.Activity.AddDbComponent(dbComponent);

            Logging.LogVerbose(() => "Adding Database event for " + dbComponent.DbType);
        }
    }
}
