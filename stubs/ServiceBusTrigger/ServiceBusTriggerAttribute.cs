// Stand-in for the in-process Azure Functions Service Bus trigger attribute
// (Microsoft.Azure.WebJobs.ServiceBusTriggerAttribute of the Service Bus extension, which no served
// package holds): the attribute a function's message parameter carries, with the settings the
// agent reads from it by name (EntryPointFinder, EntryPointToUriMapper,
// ServiceBusConnectionStringProvider). Compiled into the net10.0 tests, whose functions use it.
using System;

namespace Microsoft.Azure.WebJobs
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ServiceBusTriggerAttribute : Attribute
    {
        public ServiceBusTriggerAttribute(string queueName)
        {
            QueueName = queueName;
        }

        public ServiceBusTriggerAttribute(string topicName, string subscriptionName)
        {
            TopicName = topicName;
            SubscriptionName = subscriptionName;
        }

        public string QueueName { get; }

        public string TopicName { get; }

        public string SubscriptionName { get; }

        /// <summary>The app setting holding the connection string (AzureWebJobs may prefix it).</summary>
        public string Connection { get; set; }
    }
}
