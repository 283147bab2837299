/*
 * Gives access to an API explorer's API descriptions as a collection of accessors.
 */
using LanlaTra.Utilities.Reflection;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection
{
	public interface ITelrarioApiExplorerAccessor : IObjectAccessor
	{
		System.Collections.ObjectModel.Collection<IApiDescriptionAccessor> ApiDescriptions { get; }
	}
}
