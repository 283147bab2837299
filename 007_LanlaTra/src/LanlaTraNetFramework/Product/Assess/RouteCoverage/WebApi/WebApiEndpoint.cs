/*
 * Combines an action and a controller into one endpoint and flattens their name, parameters and
 * route into string properties. Record equality compares the two private fields, so two endpoints
 * are equal when their action and controller values compare equal.
 */
using System;
using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public record WebApiEndpoint
	{
		#region Fields

		private readonly WebApiAction _action;
		private readonly WebApiController _controller;

		#endregion Fields

		#region Properties

		public string Action => _action.Name;

		public string Parameters => _action.Parameters;

		public string Controller => _controller.Name;

		public string Route => _controller.Route;

		#endregion Properties

		#region Constructors

		public WebApiEndpoint(WebApiAction action, WebApiController controller)
		{
			_action = action;
			_controller = controller;
		}

		#endregion Constructors
	}
}
