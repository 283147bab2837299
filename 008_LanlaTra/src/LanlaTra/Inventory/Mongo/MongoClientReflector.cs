/*
 * Wraps the given client object in a new MongoClientWrapper on each call.
 */
namespace LanlaTra.Inventory.Mongo
{
    public class MongoClientReflector : IMongoClientReflector
    {
        public IMongoClientWrapper Reflect(object mongoClient)
        {
            return new MongoClientWrapper(mongoClient);
        }
    }
}
