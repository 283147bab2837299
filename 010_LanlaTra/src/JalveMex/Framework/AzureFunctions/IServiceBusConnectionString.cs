namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Service Bus Connection string instance holds information encoded in the connection string
    /// that indicates the endpoint for the service bus instance.
    /// </summary>
    public interface IServiceBusConnectionString
    {
        /// <summary>
        /// Parts read from a Service Bus connection string.
        /// </summary>
        IServiceBusConnectionStringEndpoint Endpoint { get; }
        string EntityPath { get; }
    }

    public interface IServiceBusConnectionStringEndpoint
    {
        /// <summary>
        /// Parts of the Endpoint value in the connection string.
        /// </summary>
        string EndpointString { get; }
        string Protocol { get; }
        string Namespace { get; }
        string Host { get; }
    }

    public interface IServiceBusConnectionStringEndpointFactory
    {
        /// <summary>
        /// Parses the endpoint value of a connection string.
        /// </summary>
        IServiceBusConnectionStringEndpoint Create(string endpoint);
    }

    public interface IServiceBusConnectionStringFactory
    {
        /// <summary>
        /// Parses a full connection string.
        /// </summary>
        IServiceBusConnectionString Create(string connectionString);
    }

    public interface IServiceBusConnectionStringProvider
    {
        /// <summary>
        /// Returns null when no connection string can be read.
        /// </summary>
        IServiceBusConnectionString? Read(ITriggerInfo triggerInfo);
        IServiceBusConnectionString? Read(string connection);
    }
}
