namespace LanlaTra.Inventory.Mongo
{
    /// <summary>
    /// Creates wrappers for Mongo clients
    /// </summary>
    public class MongoClientReflector : IMongoClientReflector
    {
        /// <summary>
        /// Wraps any object without checking it, so a wrong type only shows up when the wrapper is
        /// used.
        /// </summary>
        public IMongoClientWrapper Reflect(object mongoClient)
        {
            return new MongoClientWrapper(mongoClient);
        }
    }
}
