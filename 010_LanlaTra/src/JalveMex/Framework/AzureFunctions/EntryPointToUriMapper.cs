/*
 * Turns an Azure Functions entry point into a function URI and supports only Service Bus triggers.
 * Map dispatches on the trigger type. MapServiceBus reads the trigger's connection string and
 * joins its endpoint namespace and host with a queue or topic name and an optional subscription
 * name. The helpers read those names from the trigger parameters and resolve %NAME% placeholders
 * through environment variables.
 */
using System;
using DalteNo.Wrappers;

namespace JalveMex.Framework.AzureFunctions
{
    public class EntryPointToUriMapper : IEntryPointToUriMapper
    {
        private readonly IServiceBusConnectionStringProvider _serviceBusConnectionStringProvider;
        private readonly IEnvironmentWrap                    _environmentWrap;

        public EntryPointToUriMapper(IServiceBusConnectionStringProvider serviceBusConnectionStringProvider, IEnvironmentWrap environmentWrap)
        {
            _serviceBusConnectionStringProvider = serviceBusConnectionStringProvider;
            _environmentWrap                    = environmentWrap;
        }

        public IFunctionUri Map(IEntryPoint entryPoint)
        {
            IServiceBusUri serviceBusUri;
            // Any trigger type other than ServiceBus throws, so a URI is produced only for Service
            // Bus entry points.
            if (entryPoint.TriggerInfo.TriggerType == AzureFunctionsTriggerType.ServiceBus)
            {
                serviceBusUri = MapServiceBus(entryPoint);
            }
            else
            {
                throw new Exception($"Unsupported trigger type '{entryPoint.TriggerInfo.TriggerType}'.");
            }
            return serviceBusUri;
        }

        private IServiceBusUri MapServiceBus(IEntryPoint entryPoint)
        {
            var connectionString = _serviceBusConnectionStringProvider.Read(entryPoint.TriggerInfo);
            // The connection string is required because the namespace and host come only from its
            // endpoint.
            if (connectionString == null)
                throw new Exception("ServiceBus connection string not found.");

            var queueOrTopicName     = GetServiceBusTriggerQueueOrTopicName(entryPoint, connectionString);
            var triggerSubscriptionName = GetServiceBusSubscriptionName(entryPoint);

            var serviceBusNamespace = connectionString.Endpoint.Namespace;
            var serviceBusHost      = connectionString.Endpoint.Host;

            // A null queue or topic name becomes an empty string, while a missing subscription
            // name stays null.
            return new ServiceBusUri(serviceBusNamespace, serviceBusHost, queueOrTopicName ?? string.Empty, triggerSubscriptionName);
        }

        private string GetServiceBusTriggerQueueOrTopicName(IEntryPoint entryPoint, IServiceBusConnectionString connectionString)
        {
            string queueOrTopicName = null;

            // QueueName wins: TopicName is read only when QueueName is absent or empty, and it
            // reuses the same out variable.
            if (entryPoint.TriggerInfo.Parameters.TryGetValue("QueueName", out var queueName) && !string.IsNullOrEmpty(queueName) || 
                entryPoint.TriggerInfo.Parameters.TryGetValue("TopicName", out queueName)     && !string.IsNullOrEmpty(queueName))
            {
                // A value wrapped in percent signs names an environment variable, so "%ORDERS%"
                // reads ORDERS; if that variable is unset or empty, the raw "%ORDERS%" is
                // returned.
                if (queueName[0] == '%' && queueName[queueName.Length - 1] == '%')
                {
                    queueOrTopicName = _environmentWrap.GetEnvironmentVariable(queueName.Trim('%'));
                    if (!string.IsNullOrEmpty(queueOrTopicName))
                    {
                        return queueOrTopicName;
                    }
                }

                return queueName;
            }

            // With neither parameter set, the entity path held in the connection string is used,
            // and it may be null.
            return connectionString.EntityPath;
        }

        private static string GetServiceBusSubscriptionName(IEntryPoint entryPoint)
        {
            return !entryPoint.TriggerInfo.Parameters.TryGetValue("SubscriptionName", out string triggerSubscriptionName) ? null : triggerSubscriptionName;
        }
    }
}
