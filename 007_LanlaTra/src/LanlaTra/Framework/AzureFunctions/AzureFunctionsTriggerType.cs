/*
 * Lists the trigger kinds, HTTP and Service Bus, that entry point discovery recognizes.
 */
namespace LanlaTra.Framework.AzureFunctions
{
    public enum AzureFunctionsTriggerType
    {
        Http,
        ServiceBus
    }
}
