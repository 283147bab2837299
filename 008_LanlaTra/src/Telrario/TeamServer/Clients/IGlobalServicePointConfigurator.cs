/*
 * A disposable component whose only other member is a parameterless Setup method.
 */
using System;


namespace Telrario.TeamServer.Clients
{
	public interface IGlobalServicePointConfigurator: IDisposable
	{
		void Setup();
	}
}
