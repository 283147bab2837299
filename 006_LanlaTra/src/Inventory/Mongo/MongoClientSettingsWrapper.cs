/*
 * Reads the public Server property from a MongoDB client settings object by reflection, so no
 * compile-time reference to the driver is needed. It wraps that value for host and port lookup.
 * Server stays null if the property is missing, its value is null, or reflection throws. The
 * component builder then treats the request as having no component.
 */
using System;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Inventory.Mongo
{
    public class MongoClientSettingsWrapper : IMongoClientSettingsWrapper
    {
        public IMongoServerAddressWrapper Server { get; }

        public MongoClientSettingsWrapper(object mongoClientSettings)
        {
            // This runs before the try, so the argument must not be null. A null would throw to
            // the caller instead of being logged.
            Type mongoClientSettingsType = mongoClientSettings.GetType();

            try
            {
                PropertyInfo mongoClientSettingsServer = mongoClientSettingsType.GetProperty("Server",
                    BindingFlags.Public | BindingFlags.Instance);
                if (mongoClientSettingsServer == null)
                {
                    Logging.GlobalLogger.Trace(() => $"Failed to find Server on type:{mongoClientSettingsType}");
                    return;
                }

                object mongoServerAddress = mongoClientSettingsServer.GetValue(mongoClientSettings);
                if (mongoServerAddress == null)
                {
                    Logging.GlobalLogger.Trace("MongoClientSettings.Server property was null.");
                    return;
                }

                Server = new MongoServerAddressWrapper(mongoServerAddress);
            }
            catch (Exception e)
            {
                // Only logged, never rethrown, so a failure here does not break the intercepted
                // call.
                string errorMessage = $"Error reflecting on type:{mongoClientSettingsType}. MongoDB architecture component will not be reported for this request.";
                Logging.GlobalLogger.Warn(e, errorMessage);
            }
        }
    }
}
