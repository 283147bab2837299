/*
 * Turns a MongoDB client object into inventory components, one for each configured server address.
 * The client is read through a reflector that exposes wrapped settings and server addresses.
 * Addresses missing a host or a port are skipped, and the rest become "db" components with vendor
 * MongoDB.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Inventory.Mongo
{
    /// <summary>
    /// This class is used to build information about the MongoDB inventory items.
    /// </summary>
    public class MongoDbComponentBuilder : IMongoDbComponentBuilder
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("MongoDbComponentBuilder");

        private readonly IMongoClientReflector _mongoClientReflector;

        public MongoDbComponentBuilder(IMongoClientReflector mongoClientReflector)
        {
            _mongoClientReflector = mongoClientReflector;
        }

        /// <summary>
        /// This is a lazy iterator: reflection and logging run only when the caller enumerates the
        /// result, and run again on each enumeration.
        /// </summary>
        public IEnumerable<ApplicationInventoryComponent> Build(object mongoClient)
        {
            // Settings is null-checked but the value returned by Reflect is not, so Reflect must
            // not return null.
            IMongoClientSettingsWrapper clientSettings = _mongoClientReflector.Reflect(mongoClient).Settings;
            IEnumerable<IMongoServerAddressWrapper> serverAddresses = clientSettings?.Servers;

            // Missing settings or a missing server list produce an empty sequence rather than an
            // error.
            if (serverAddresses == null)
            {
                Logger.Trace("Failed to find IEnumerable<MongoServerAddress> on MongoClient object.");
                yield break;
            }

            foreach (IMongoServerAddressWrapper serverAddress in serverAddresses)
            {
                // An empty port counts as missing too, so an address without both parts adds
                // nothing.
                if (string.IsNullOrEmpty(serverAddress.Host) || string.IsNullOrEmpty(serverAddress.Port))
                {
                    Logger.Trace("MongoServerAddress Host or Port was null.");
                    continue;
                }

                // The Url joins host and port with a colon; for example, host "db1" and port
                // "27017" give "db1:27017".
                var component = new ApplicationInventoryComponent
                {
                    Type = "db",
                    RemoteHost = serverAddress.Host,
                    RemotePort = serverAddress.Port,
                    Url = serverAddress.Host + ":" + serverAddress.Port,
                    Vendor = "MongoDB"
                };

                yield return component;
            }
        }
    }
}
