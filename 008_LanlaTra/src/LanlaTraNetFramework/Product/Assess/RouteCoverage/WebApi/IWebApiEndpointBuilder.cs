/*
 * Builds an endpoint from an action context and reads the controller configuration from that
 * context.
 */
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IWebApiEndpointBuilder
	{
		WebApiEndpoint Build(object httpActionContext);
		object GetControllerConfiguration(object httpActionContext);
	}
}
