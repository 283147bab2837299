namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// The Service Bus queue, topic or subscription a function is triggered by, as an sb:// URI:
    /// sb://host/entity, with /subscriptions/name for a topic subscription.
    /// </summary>
    public class ServiceBusUri : IServiceBusUri
    {
        public ServiceBusUri(string @namespace, string host, string entityName, string subscriptionName)
        {
            Namespace = @namespace;
            Host = host;
            EntityName = entityName;
            SubscriptionName = subscriptionName;
        }

        public string Namespace { get; }

        public string Host { get; }

        public string EntityName { get; }

        public string SubscriptionName { get; }

        public string AsUriString() =>
            $"sb://{Host}/{EntityName}" + (string.IsNullOrEmpty(SubscriptionName) ? string.Empty : $"/subscriptions/{SubscriptionName}");
    }
}
