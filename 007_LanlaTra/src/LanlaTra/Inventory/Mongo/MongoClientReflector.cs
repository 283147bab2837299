/*
 * Wraps any given Mongo client object in a new MongoClientWrapper on each call.
 */
#nullable disable
namespace LanlaTra.Inventory.Mongo
{
    public class MongoClientReflector : IMongoClientReflector
    {
        public IMongoClientWrapper Reflect(object mongoClient) => new MongoClientWrapper(mongoClient);
    }
}
