/*
 * Wraps an arbitrary client object and uses reflection to read its public instance Settings
 * property into a MongoClientSettingsWrapper. If the property is missing or null, Settings stays
 * null and a trace message is logged.
 */
using DalteNo.Logs;
using System;
using System.Reflection;

namespace LanlaTra.Inventory.Mongo
{
    public class MongoClientReflector : IMongoClientReflector
    {
        public IMongoClientWrapper Reflect(object mongoClient)
        {
            return new MongoClientWrapper(mongoClient);
        }
    }

    public class MongoClientWrapper : IMongoClientWrapper
    {
        public IMongoClientSettingsWrapper Settings { get; }
        public MongoClientWrapper(object mongoClient)
        {
            var mongoClientType = mongoClient.GetType();
            try
            {
                var settingsPropertyInfo = mongoClientType.GetProperty("Settings", BindingFlags.Public | BindingFlags.Instance);

                if (settingsPropertyInfo == null)
                {
                    Logging.GlobalLogger.Trace(() => $"Failed to find Settings on type:{mongoClientType}");
                    return;
                }

                var settingsValue = settingsPropertyInfo.GetValue(mongoClient);
                if (settingsValue == null)
                {
                    Logging.GlobalLogger.Trace("MongoClient.Settings property was null.");
                    return;
                }

                Settings = new MongoClientSettingsWrapper(settingsValue);

            }
            catch (Exception ex)
            {
                var message = $"Error reflecting on type: {mongoClientType}. MongoDB architecture component will not be reported for this request.";
                Logging.GlobalLogger.Warn(ex, message);
            }
        }
    }
}
