using System.Collections;
using System.Reflection;
using System.Web.Routing;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
	public partial class SystemWebMvcRoutePatternParser
	{
		/// <summary>
		/// The data token in which System.Web.Mvc's attribute routing keeps the actions a direct
		/// route leads to.
		/// </summary>
		private const string DirectRouteActionsKey = "MS_DirectRouteActions";

		/// <summary>
		/// A route that carries direct route actions is marked direct and bound to the method of its
		/// first action that is an IMethodInfoActionDescriptor; other routes are left conventional.
		/// </summary>
		private void PopulateDirectMethodInfo(RoutePattern routePattern, RouteValueDictionary dataTokens)
		{
			if (!dataTokens.TryGetValue(DirectRouteActionsKey, out var actions) || actions is not IEnumerable actionDescriptors)
			{
				return;
			}

			routePattern.IsDirectRoute = true;
			foreach (var actionDescriptor in actionDescriptors)
			{
				if (_mvcReflectionTypes.MethodInfoActionDescriptor.IsInstanceOfType(actionDescriptor))
				{
					routePattern.DirectRouteMethodInfo = _mvcReflectionTypes.MethodInfoProperty.GetValue(actionDescriptor) as MethodInfo;
					return;
				}
			}
		}
	}
}
