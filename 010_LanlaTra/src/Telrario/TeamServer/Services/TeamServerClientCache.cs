/*
 * Holds one team server client built by the factory and returns that same instance from every Get
 * call. When the factory raises its update event, or when Invalidate is called directly, a fresh
 * client is built and the old one is disposed.
 */
using DalteNo.Logs;
using DalteNo.TeamServer;
using Telrario.TeamServer.Clients.TeamServer;
using NLog;
using System;

namespace Telrario.TeamServer.Services
{
    public class TeamServerClientCache : ITeamServerClientCache
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerClientCache));
        private readonly ITeamServerClientFactory _factory;
        private ITeamServerClient _cachedClient;

        public TeamServerClientCache(ITeamServerClientFactory factory)
        {
            _factory = factory;
            _cachedClient = _factory.Create();

            _factory.TeamServerClientUpdated += FactoryOnTeamServerUpdated;
        }

        public ITeamServerClient Get()
        {
            return _cachedClient;
        }

        private void FactoryOnTeamServerUpdated(object sender, EventArgs e)
        {
            Invalidate();
        }

        public void Invalidate()
        {
            Logger.Debug("Received a signal to break the client cache, the client will be re-built.");
            // The new client is stored before the old one is disposed, so Get never hands out the
            // disposed instance after the swap.
            var oldClient = _cachedClient;
            _cachedClient = _factory.Create();
            oldClient.Dispose();
        }

        public void Dispose()
        {
            // Unsubscribes before disposing the factory so no update event can rebuild a client
            // during teardown.
            _factory.TeamServerClientUpdated -= FactoryOnTeamServerUpdated;
            _factory.Dispose();
        }
    }
}
