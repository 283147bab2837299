/*
 * Reads the host and port of each server a MongoDB driver client is configured with, using
 * reflection on an object passed in as a plain object. MongoClientReflector.Reflect wraps the
 * client in MongoClientWrapper. That wrapper checks the type's namespace and name, reads the
 * public Settings property and builds a MongoClientSettingsWrapper. The settings wrapper reads
 * Servers and creates one MongoServerAddressWrapper per entry. When a check fails, the step logs
 * at Trace and returns, leaving its property null; exceptions thrown inside the try blocks are
 * logged as Warn instead of propagating.
 */
using System;
using DalteNo.Logs;

namespace LanlaTra.Product.Inventory.Mongo
{
    public class MongoClientReflector : IMongoClientReflector
    {
        /// <summary>
        /// Does no checking itself; all validation happens in the wrapper constructors, so callers
        /// must expect a wrapper whose Settings may be null.
        /// </summary>
        public IMongoClientWrapper Reflect(object mongoClient)
        {
            return new MongoClientWrapper(mongoClient);
        }
    }

    public class MongoClientWrapper : IMongoClientWrapper
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(MongoClientWrapper));

        public MongoClientWrapper(object mongoClient)
        {
            // Evaluates to null for a null client, which the check below treats the same as a
            // wrong type.
            Type type = mongoClient?.GetType();
            try
            {
                // Matches by namespace and simple name rather than by a referenced type, so any
                // object whose type is MongoDB.Driver.MongoClient is accepted.
                if (type == null || type.Namespace != "MongoDB.Driver" || type.Name != "MongoClient")
                {
                    Logger.Trace($"Unexpected type: {type?.ToString() ?? "<null>"}, expected 'MongoDB.Driver.MongoClient'");
                    return;
                }

                var prop_Settings = type.GetProperty("Settings", System.Reflection.BindingFlags.Public
                                                             | System.Reflection.BindingFlags.Instance);
                if (prop_Settings == null)
                {
                    Logger.Trace($"Failed to find Settings on type: {type}");
                    return;
                }

                var instance_Settings = prop_Settings.GetValue(mongoClient);
                if (instance_Settings == null)
                {
                    Logger.Trace("MongoClient.Settings property was null.");
                    return;
                }

                // Settings is assigned only when every earlier check passed; on any early return
                // or exception it stays null.
                Settings = new MongoClientSettingsWrapper(instance_Settings);
            }
            catch (Exception ex)
            {
                var message = $"Error reflecting on type: {type?.ToString() ?? "<null>"}. MongoDB architecture component will not be reported for this request.";
                Logger.Warn(ex, message);
            }
        }

        public IMongoClientSettingsWrapper Settings { get; }
    }

    public class MongoClientSettingsWrapper : IMongoClientSettingsWrapper
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(MongoClientSettingsWrapper));
        public MongoClientSettingsWrapper(object mongoClientSettings)
        {
            Type type = mongoClientSettings?.GetType();
            try
            {
                // Uses the same name-based check as the client wrapper, so a Settings value of any
                // other type leaves Servers null.
                if (type == null || type.Namespace != "MongoDB.Driver" || type.Name != "MongoClientSettings")
                {
                    Logger.Trace($"Unexpected type: {type?.ToString() ?? "<null>"}, expected 'MongoDB.Driver.MongoClientSettings'");
                    return;
                }

                var prop_Servers = type.GetProperty("Servers", System.Reflection.BindingFlags.Public
                                                               | System.Reflection.BindingFlags.Instance);
                if (prop_Servers == null)
                {
                    Logger.Trace($"Failed to find Servers on type: {type}");
                    return;
                }

                var instance_Servers = prop_Servers.GetValue(mongoClientSettings);
                if (instance_Servers == null)
                {
                    Logger.Trace("MongoClientSettings.Servers property was null.");
                    return;
                }

                // Generic covariance lets an IEnumerable of any reference type pass this test, but
                // a sequence of value types would not, and Servers would stay null.
                if (instance_Servers is System.Collections.Generic.IEnumerable<object> enumerable == false)
                {
                    Logger.Trace("MongoClientSettings.Servers property was not IEnumerable<object>.");
                    return;
                }

                // The list is built locally and published only after the loop, so an exception
                // part-way through leaves Servers null instead of partly filled.
                var list = new System.Collections.Generic.List<IMongoServerAddressWrapper>();
                foreach (var instance_MongoServerAddress in enumerable)
                {
                    // Each entry is wrapped even if its own reflection fails, so the list can hold
                    // wrappers whose Host and Port are null.
                    list.Add(new MongoServerAddressWrapper(instance_MongoServerAddress));
                }

                Servers = list;
            }
            catch (Exception ex)
            {
                var message = $"Error reflecting on type: {type?.ToString() ?? "<null>"}. MongoDB architecture component will not be reported for this request.";
                Logger.Warn(ex, message);
            }
        }

        public System.Collections.Generic.IEnumerable<IMongoServerAddressWrapper> Servers { get; }
    }

    public class MongoServerAddressWrapper : IMongoServerAddressWrapper
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(MongoServerAddressWrapper));
        public MongoServerAddressWrapper(object mongoServerAddress)
        {
            Type type = mongoServerAddress.GetType();
            try
            {
                // Both Host and Port must be found before either value is read; if only one
                // exists, both properties stay null.
                var prop_Host = type.GetProperty("Host", System.Reflection.BindingFlags.Public
                                                 | System.Reflection.BindingFlags.Instance);
                if (prop_Host == null)
                {
                    Logger.Trace($"Failed to find Host on type: {type}");
                    return;
                }

                var prop_Port = type.GetProperty("Port", System.Reflection.BindingFlags.Public
                                                 | System.Reflection.BindingFlags.Instance);
                if (prop_Port == null)
                {
                    Logger.Trace($"Failed to find Port on type: {type}");
                    return;
                }

                var instance_Host = prop_Host.GetValue(mongoServerAddress);
                var instance_Port = prop_Port.GetValue(mongoServerAddress);

                // Values are turned into strings, so an integer port such as 27017 becomes
                // "27017", and a null value stays null.
                Host = instance_Host?.ToString();
                Port = instance_Port?.ToString();
            }
            catch (Exception e)
            {
                var message = $"Error reflecting on type: {type}. MongoDB architecture component will not be reported for this request.";
                Logger.Warn(e, message);
            }
        }

        public string Host { get; }

        public string Port { get; }
    }
}
