using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// Collects information about server and folder paths of the hosting server
    /// </summary>
    public class ServerPathGetter : IServerPathGetter
    {
        public ServerPathGetter(IServerPathFactory serverPathFactory)
        {
            // Resolved once at construction, so later changes behind the factory are not
            // reflected.
            ServerPath = serverPathFactory.GetServerPath();
        }

        public string ServerPath { get; }
    }
}
