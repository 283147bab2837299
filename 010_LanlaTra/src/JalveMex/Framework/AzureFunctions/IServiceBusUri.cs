/*
 * A function URI that also exposes the Service Bus namespace, host, entity and subscription names.
 */
namespace JalveMex.Framework.AzureFunctions
{
    public interface IServiceBusUri : IFunctionUri
    {
        string Namespace { get; }
        string Host { get; }
        string EntityName { get; }
        string SubscriptionName { get; }
    }
}
