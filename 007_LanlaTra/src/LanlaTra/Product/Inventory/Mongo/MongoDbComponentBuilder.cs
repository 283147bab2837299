using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using NLog;

namespace LanlaTra.Product.Inventory.Mongo
{
    /// <summary>
    /// Extracts an inventory component from a mongo client object.
    /// </summary>
    public class MongoDbComponentBuilder : IMongoDbComponentBuilder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(MongoDbComponentBuilder));
        private readonly IMongoClientReflector _mongoClientReflector;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mongoClientReflector">A client to create objects and invoke methods on a mongo client object.</param>
        public MongoDbComponentBuilder(IMongoClientReflector mongoClientReflector)
        {
            _mongoClientReflector = mongoClientReflector;
        }

        /// <summary>
        /// Build inventory component.
        /// </summary>
        /// <param name="mongoClient">Instance of a mongo client object.</param>
        /// <returns>List of inventory components extracted from the mongo client.</returns>
        public IEnumerable<ApplicationInventoryComponent> Build(object mongoClient)
        {
            // Settings may be null on the reflected client, so the null check below covers both a
            // missing Settings and a missing server list.
            var servers = _mongoClientReflector.Reflect(mongoClient).Settings?.Servers;
            if (servers == null)
            {
                Logger.Trace("Failed to find IEnumerable<MongoServerAddress> on MongoClient object.");
                yield break;
            }

            foreach (var server in servers)
            {
                // Host and Port are both strings here; an empty value would produce a URL like
                // ":27017", so such an entry is not reported.
                if (string.IsNullOrEmpty(server.Host) || string.IsNullOrEmpty(server.Port))
                {
                    Logger.Trace("MongoServerAddress Host or Port was null.");
                    // This ends the whole sequence, not just this entry, so servers listed after
                    // an incomplete address are never yielded.
                    yield break;
                }

                // Example: host "db1" and port "27017" give the URL "db1:27017", with no scheme
                // prefix.
                yield return new ApplicationInventoryComponent
                {
                    Type = "db",
                    RemoteHost = server.Host,
                    RemotePort = server.Port,
                    Url = server.Host + ":" + server.Port,
                    Vendor = "MongoDB",
                };
            }
        }
    }
}
