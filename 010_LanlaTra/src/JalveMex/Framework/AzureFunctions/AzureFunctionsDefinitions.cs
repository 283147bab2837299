/*
 * Declares the shared Azure Functions vocabulary: two async callbacks for the start and end of a
 * function invocation, an enum of trigger kinds, and a sensor plugin contract. The plugin's
 * RequestStart and RequestEnd have exactly the delegate signatures, so those methods can be passed
 * as the callbacks. RequestEnd also receives the invocation's return object.
 */
using System.Reflection;
using System.Threading.Tasks;
using LanlaTra.Instrumentation;

namespace JalveMex.Framework.AzureFunctions
{
    public delegate Task AzureFunctionsRequestStart(MethodInfo method, object instance, object[] parameters);

    public delegate Task AzureFunctionsRequestEnd(MethodInfo method, object instance, object[] parameters, object returnObj);

    public enum AzureFunctionsTriggerType
    {
        Http,           // HttpTrigger, WebHookTrigger
        ServiceBus,     // ServiceBusTrigger
        Blob,           // BlobTrigger
        CosmosDB,       // CosmosDBTrigger
        EventGrid,      // EventGridTrigger
        EventHub,       // EventHubTrigger
        Queue,          // QueueTrigger
        RabbitMQ,       // RabbitMQTrigger
        SignalR,        // SignalRTrigger
        Timer,          // TimerTrigger
    }

    public interface IAzureFunctionsEventController : ISensorPlugin
    {
        object FunctionInvokerCreateCallback(object singleObject);
        Task RequestStart(MethodInfo method, object instance, object[] parameters);
        Task RequestEnd(MethodInfo method, object instance, object[] parameters, object returnObj);
    }
}
