/*
 * Reads an untyped action context to get its WebApiAction, its WebApiController and the controller
 * configuration object.
 */
using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IHttpActionContextReflector
	{
		WebApiAction GetAction(object httpActionContext);
		WebApiController GetController(object httpActionContext);
		object GetControllerConfiguration(object httpActionContext);
	}
}
