/*
 * Creates an action context reflector for the given type.
 */
using System;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public interface IHttpActionContextReflectorFactory
	{
		IHttpActionContextReflector Create(Type type);
	}
}
