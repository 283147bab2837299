/*
 * Parses a semicolon-separated Service Bus connection string into its Endpoint and optional
 * EntityPath, rejecting input that has no Endpoint value.
 */
using System;
using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class ServiceBusConnectionString : IServiceBusConnectionString
    {
        public IServiceBusConnectionStringEndpoint Endpoint { get; }
        public string EntityPath { get; }

        public ServiceBusConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception("Connection string is null or empty.");
            }

            (string endpoint, string entityPath) = Parse(connectionString);

            if (string.IsNullOrEmpty(endpoint))
            {
                throw new Exception("ServiceBus connection string does not have an Endpoint value.");
            }

            Endpoint = new ServiceBusConnectionStringEndpoint(endpoint);
            EntityPath = entityPath;
        }

        private (string endpoint, string entityPath) Parse(string connectionString)
        {
            var segments = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // Endpoint starts empty so a missing key trips the constructor's check, while a
            // missing EntityPath stays null.
            string endpoint = string.Empty;
            string entityPath = null;

            for (int i = 0; i < segments.Length; i++)
            {
                // Keys are compared case-insensitively but not trimmed, so a segment starting "
                // Endpoint" is ignored; segments without '=' are skipped, and a repeated key keeps
                // its last value.
                string[] keyValue = segments[i].Split(new[] { '=' });

                if (keyValue.Length < 2)
                {
                    continue;
                }

                if (string.Equals(keyValue[0], "Endpoint", StringComparison.OrdinalIgnoreCase))
                {
                    // Parts after the first '=' are joined back so values containing '=' survive:
                    // "Endpoint=e;EntityPath=q=1" gives endpoint "e" and entity path "q=1".
                    endpoint = string.Join("=", keyValue, 1, keyValue.Length - 1);
                }
                else if (string.Equals(keyValue[0], "EntityPath", StringComparison.OrdinalIgnoreCase))
                {
                    entityPath = string.Join("=", keyValue, 1, keyValue.Length - 1);
                }
            }

            return (endpoint, entityPath);
        }
    }
}
