using DalteNo.Policy.Tech;
using DalteNo.SensorsMessages;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
	/// <summary>
	/// A DataFlowAction which takes matching technology rule details and 
	/// assigns it so that it gets included with any events sent to Core.
	/// </summary>
	public class TechnologyAction : IDataFlowAction
	{
		private readonly TechnologyRule rule;
		private readonly IRequestContext _requestContext;

		public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
		{
			this.rule = rule;
			this._requestContext = requestContext;
		}

		public void Execute(ref DataFlowContext context)
		{
			var current = _requestContext.Current;

			// Both the request and its Activity are null-checked here before use.
			if (current == null || current.Activity == null)
			{
				return;
			}

			var name = rule.Name;
			// The rule name is recorded both as the framework and in the technology list.
			current.Activity.SetFramework(name);
			current.Activity.AddTechnology(name);
			Logging.LogVerbose(()=> "Adding Technology Event for " + name);
		}
	}
}
