using System;

namespace Telrario.TeamServer.Clients.TeamServer
{
    /// <summary>
    /// A function delegate that will be used by a component to signal that there is an updated instance that needs
    /// to resynchronize its cached ITeamServerClient instance.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void TeamServerClientUpdated(object sender, EventArgs e);

    /// <summary>
    /// A factory component that buidls an ITeamServerClient instance.
    /// </summary>
    public interface ITeamServerClientFactory : IDisposable
    {
        /// <summary>
        /// An event that will be triggered when a new instance of an ITeamServerClient is available.
        /// Modules are expected to resynchronize at this event; they are also expected to dispose their
        /// previously cached ITeamServerClient instances.
        /// </summary>
        event TeamServerClientUpdated TeamServerClientUpdated;

        /// <summary>
        /// Returns a disposable client that the caller owns. When TeamServerClientUpdated signals a
        /// replacement, the caller disposes the old client.
        /// </summary>
        ITeamServerClient Create();
    }
}
