/*
 * Builds a WebApiAction from an untyped action descriptor.
 */
using LanlaTraNetFramework.RouteCoverage.WebApi;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IActionDescriptorReflector
	{
		WebApiAction BuildAction(object actionDescriptor);
	}
}
