/*
 * Creates a fresh HttpControllerContextReflector for each controller-context type it is given;
 * HttpActionContextReflector caches them by type.
 */
using System;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public class HttpControllerContextReflectorFactory : IHttpControllerContextReflectorFactory
	{
		#region Implemented Interfaces

		#region IHttpControllerContextReflectorFactory

		public IHttpControllerContextReflector Create(Type type)
		{
			return new HttpControllerContextReflector(type);
		}

		#endregion IHttpControllerContextReflectorFactory

		#endregion Implemented Interfaces
	}
}
