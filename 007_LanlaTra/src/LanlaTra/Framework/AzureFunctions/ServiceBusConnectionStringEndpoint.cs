using System;
using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    /// <summary>
    /// The Endpoint value of a Service Bus connection string, e.g.
    /// "sb://orders.servicebus.windows.net/": protocol "sb", host "orders.servicebus.windows.net",
    /// namespace "orders" (the host's first label).
    /// </summary>
    public class ServiceBusConnectionStringEndpoint : IServiceBusConnectionStringEndpoint
    {
        public string EndpointString { get; }
        public string Protocol { get; }
        public string Namespace { get; }
        public string Host { get; }

        public ServiceBusConnectionStringEndpoint(string endpoint)
        {
            EndpointString = endpoint;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            {
                throw new Exception($"ServiceBus endpoint '{endpoint}' is not an absolute URI.");
            }

            Protocol = uri.Scheme;
            Host = uri.Host;
            Namespace = uri.Host.Split('.')[0];
        }
    }
}
