/*
 * Extracts host and port strings from a MongoDB server address object by reflection. Both public
 * instance properties must be found before either value is read. If either is missing or
 * reflection throws, Host and Port both stay null, and the component builder then reports nothing.
 */
using System;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Inventory.Mongo
{
    public class MongoServerAddressWrapper : IMongoServerAddressWrapper
    {
        public string Host { get; }

        public string Port { get; }

        public MongoServerAddressWrapper(object mongoServerAddress)
        {
            // This runs outside the try, so a null argument throws to the caller instead of being
            // logged.
            Type mongoServerAddressType = mongoServerAddress.GetType();
            try
            {
                PropertyInfo mongoClientSettingsServer = mongoServerAddressType.GetProperty("Host", BindingFlags.Public | BindingFlags.Instance);
                if (mongoClientSettingsServer == null)
                {
                    Logging.GlobalLogger.Trace(() => $"Failed to find Host on type:{mongoServerAddressType}");
                    return;
                }

                PropertyInfo mongoServerPort = mongoServerAddressType.GetProperty("Port", BindingFlags.Public | BindingFlags.Instance);
                if (mongoServerPort == null)
                {
                    Logging.GlobalLogger.Trace(() => $"Failed to find Port on type:{mongoServerAddressType}");
                    return;
                }

                object host = mongoClientSettingsServer.GetValue(mongoServerAddress);
                object port = mongoServerPort.GetValue(mongoServerAddress);
                // ToString turns a numeric port, for example the int 5000, into "5000". A null
                // value stays null rather than becoming an empty string.
                Host = host == null ? null : host.ToString();
                Port = port == null ? null : port.ToString();
            }
            catch (Exception e)
            {
                string errorMessage = $"Error reflecting on type:{mongoServerAddressType}. MongoDB architecture component will not be reported for this request.";
                Logging.GlobalLogger.Warn(e, errorMessage);
            }
        }
    }
}
