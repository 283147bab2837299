/*
 * Reads a Service Bus connection string from environment variables, taking the setting name from a
 * trigger's Connection property or falling back to the default setting name. Each name is tried as
 * given and then with the "AzureWebJobs" prefix, and the first non-empty value is parsed into a
 * ServiceBusConnectionString. Null is returned when neither variable has a value; a value without
 * an Endpoint throws while parsing.
 */
using DalteNo.Wrappers;
using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class ServiceBusConnectionStringProvider: IServiceBusConnectionStringProvider
    {
        // // From https://github.com/Azure/azure-webjobs-sdk/blob/dev/src/Microsoft.Azure.WebJobs/ServiceBus/ServiceBusConstants.cs#L16C1-L16C47 .
        public static string ConnectionAttributeParameterName = "Connection";

        // From https://github.com/Azure/azure-webjobs-sdk/blob/dev/src/Microsoft.Azure.WebJobs.Host/Executors/DefaultNameResolver.cs#L13 .
        public static string DefaultAppSettingPrefixName = "AzureWebJobs";

        // From https://github.com/Azure/azure-webjobs-sdk/blob/dev/src/Microsoft.Azure.WebJobs.ServiceBus/ServiceBusExtensionConfigProvider.cs#L80 .
        public static string DefaultConnectionStringAppSettingName = DefaultAppSettingPrefixName + "ServiceBus";

        private readonly IEnvironmentWrap _environment;

        public ServiceBusConnectionStringProvider(IEnvironmentWrap environment)
        {
            _environment = environment;
        }

        public IServiceBusConnectionString Read(ITriggerInfo triggerInfo)
        {
            // When the trigger has no Connection property, connection stays null and the default
            // setting name is used.
            triggerInfo.Parameters.TryGetValue(ConnectionAttributeParameterName, out string connection);

            return Read(connection);
        }

        public IServiceBusConnectionString Read(string connection)
        {
            // Example: Connection "MyBus" is used as is, while null or empty gives
            // "AzureWebJobsServiceBus".
            string appSettingName = string.IsNullOrEmpty(connection) ? DefaultConnectionStringAppSettingName : connection;

            string appSettingValue = GetAppSettingValue(appSettingName);

            if (!string.IsNullOrEmpty(appSettingValue))
            {
                return new ServiceBusConnectionString(appSettingValue);
            }

            return null;
        }

        private string GetAppSettingValue(string appSettingName)
        {
            // Example: "MyBus" is tried first, then "AzureWebJobsMyBus"; the default name is tried
            // as "AzureWebJobsServiceBus" and then "AzureWebJobsAzureWebJobsServiceBus".
            string appSettingValue = _environment.GetEnvironmentVariable(appSettingName);

            if (string.IsNullOrEmpty(appSettingValue))
            {
                appSettingValue = _environment.GetEnvironmentVariable(DefaultAppSettingPrefixName + appSettingName);
            }

            return appSettingValue;
        }
    }
}
