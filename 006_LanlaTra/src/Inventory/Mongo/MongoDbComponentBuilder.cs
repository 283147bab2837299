using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Inventory.Mongo
{
    public class MongoDbComponentBuilder : IMongoDbComponentBuilder
    {
        private readonly IMongoClientReflector _mongoClientReflector;

        public MongoDbComponentBuilder(IMongoClientReflector mongoClientReflector)
        {
            _mongoClientReflector = mongoClientReflector;
        }

        /// <summary>
        /// Reflect on the MongoClient in order to grab the Host and Port of the remote MongoDB server
        /// </summary>
        /// <param name="mongoClient">Object representing an instance of MongoDb.Driver.MongoClient</param>
        /// <returns>ApplicationInventoryComponent if remote server host could be determined</returns>
        public ApplicationInventoryComponent Build(object mongoClient)
        {
            // Any missing link in client, settings or server gives a null address here and no
            // component.
            IMongoServerAddressWrapper mongoServerAddress = _mongoClientReflector.Reflect(mongoClient).Settings?.Server;
            if (mongoServerAddress == null)
            {
                Logging.GlobalLogger.Trace("Failed to find MongoServerAddress on MongoClient object.");
                return null;
            }

            // Both host and port must be non-empty, since the URL is built from both. A host of
            // "db1" and port "27017" gives the Url "db1:27017".
            if (string.IsNullOrEmpty(mongoServerAddress.Host) || string.IsNullOrEmpty(mongoServerAddress.Port))
            {
                Logging.GlobalLogger.Trace("MongoServerAddress Host or Port was null.");
                return null;
            }

            return new ApplicationInventoryComponent
            {
                Type = "db",
                RemoteHost = mongoServerAddress.Host,
                RemotePort = mongoServerAddress.Port,
                Url = mongoServerAddress.Host + ":" + mongoServerAddress.Port,
                Vendor = "MongoDB"
            };
        }
    }
}
