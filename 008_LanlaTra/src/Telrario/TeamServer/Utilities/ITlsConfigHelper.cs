/*
 * Supplies a TlsConfig through a single parameterless Get call.
 */
using System.Security.Authentication;


namespace Telrario.TeamServer.Utilities
{
	public interface ITlsConfigHelper
	{
		TlsConfig Get();
	}
}
