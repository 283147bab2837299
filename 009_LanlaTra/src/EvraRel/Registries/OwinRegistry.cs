/*
 * Registers the Telrario OWIN middleware type with the container under DryIoc's default reuse.
 */
using DalteNo.DryIoc.Extensions;
using EvraRel.Owin;
using DryIoc;

#pragma warning disable 1591 // public type doc comments

namespace EvraRel.Registries
{
	public class OwinRegistry : IContainerRegistry
	{
		public void Register(IRegistrator container)
		{
			container.Register<TelrarioOwinMiddleware>();
		}
	}
}
