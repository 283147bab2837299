using DalteNo.Policy.Tech;
using DalteNo.SensorsMessages;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
	/// <summary>
	/// A DataFlowAction which takes matching database component rule details and 
	/// assigns it so that it gets included with any events sent to Core.
	/// </summary>
	public class DatabaseComponentAction : IDataFlowAction
	{
		private readonly ComponentDatabaseRule rule;
		private readonly IRequestContext _requestContext;
		public DatabaseComponentAction(ComponentDatabaseRule rule, IRequestContext requestContext)
		{
			this.rule = rule;
			this._requestContext = requestContext;
		}

		public void Execute(ref DataFlowContext context)
		{
			var match = context.GetSpecifiedObject(this.rule.ConnectionStringLocation);
			// A rule whose connection-string location resolves to nothing records no component.
			if(match == null)
			{
				return;
			}

			var current = _requestContext.Current;
			// Outside a request with an activity there is nowhere to attach the component, so it
			// is dropped.
			if(current?.Activity == null)
			{
				return;
			}

			var traceDBComponent = new DbComponentInfoDTO
			{
				ConnectionString = match.ToString(),
				DbType = this.rule.DatabaseType
			};
			current.Activity.AddDbComponent(traceDBComponent);
			Logging.LogVerbose(()=> "Adding Database event for " + traceDBComponent.DbType);
		}

	}
}
