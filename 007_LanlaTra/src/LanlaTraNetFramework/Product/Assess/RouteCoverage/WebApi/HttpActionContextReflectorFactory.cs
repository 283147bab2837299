/*
 * Builds one HttpActionContextReflector for each context type it is given. The two sub-factories
 * passed in are shared by every reflector created, and each created reflector keeps its own
 * per-type caches.
 */
using System;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi
{
	public class HttpActionContextReflectorFactory : IHttpActionContextReflectorFactory
	{
		#region Fields

		private readonly IActionDescriptorReflectorFactory _descriptorReflectorFactory;
		private readonly IHttpControllerContextReflectorFactory _controllerReflectorFactory;

		#endregion Fields

		#region Constructors

		public HttpActionContextReflectorFactory(IActionDescriptorReflectorFactory descriptorReflectorFactory, IHttpControllerContextReflectorFactory controllerReflectorFactory)
		{
			_descriptorReflectorFactory = descriptorReflectorFactory;
			_controllerReflectorFactory = controllerReflectorFactory;
		}

		#endregion Constructors

		#region Implemented Interfaces

		#region IHttpActionContextReflectorFactory

		public IHttpActionContextReflector Create(Type type)
		{
			return new HttpActionContextReflector(type, _descriptorReflectorFactory, _controllerReflectorFactory);
		}

		#endregion IHttpActionContextReflectorFactory

		#endregion Implemented Interfaces
	}
}
