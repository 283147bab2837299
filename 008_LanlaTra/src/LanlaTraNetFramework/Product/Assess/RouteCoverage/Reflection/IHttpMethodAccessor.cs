/*
 * Gives access to the HTTP method as a string.
 */
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface IHttpMethodAccessor : IObjectAccessor
	{
		string Method { get; }
	}
}
