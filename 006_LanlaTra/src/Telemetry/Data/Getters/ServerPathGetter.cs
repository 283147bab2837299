/*
 * Gets the server path from the factory once, at construction, and exposes that fixed value.
 */
using LanlaTra.Platform.Server;

namespace LanlaTra.Telemetry.Data.Getters
{
    public class ServerPathGetter : IServerPathGetter
    {
        public ServerPathGetter(IServerPathFactory serverPathFactory)
        {
            ServerPath = serverPathFactory.GetServerPath();
        }

        public string ServerPath { get; }
    }
}
