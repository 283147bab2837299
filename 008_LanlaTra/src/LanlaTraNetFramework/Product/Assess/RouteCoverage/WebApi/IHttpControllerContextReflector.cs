/*
 * Builds a WebApiController from an untyped controller context and reads that context's
 * configuration object.
 */
using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IHttpControllerContextReflector
	{
		WebApiController BuildController(object controllerContext);
		object GetConfiguration(object controllerContext);
	}
}
