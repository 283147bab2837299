/*
 * Gives access to an action descriptor: its controller descriptor, its method info accessor and
 * its action name.
 */
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IReflectedHttpActionDescriptorAccessor : IObjectAccessor
	{
		IHttpControllerDescriptorAccessor ControllerDescriptor { get; }
		IMethodInfoAccessor MethodInfo { get; }
		string ActionName { get; }
	}
}
