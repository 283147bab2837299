/*
 * Azure Functions hosting context: Host and Process enums, a flag for each host and process
 * combination, and the runtime version as text plus an optional major number.
 */
namespace DalteNo.Utilities
{
    public interface IAzureFunctionsEnvironment
    {
        AzureFunctionsHost Host { get; }
        AzureFunctionsProcess Process { get; }
        bool IsAzureFunctions { get; }
        bool IsAzure { get; }
        bool IsLocal { get; }
        bool IsInProcess { get; }
        bool IsOutOfProcess { get; }
        bool IsLocalInProcess { get; }
        bool IsAzureInProcess { get; }
        bool IsLocalOutOfProcess { get; }
        bool IsAzureOutOfProcess { get; }
        string AzureFunctionsVersion { get; }
        int? AzureFunctionsMajorVersion { get; }
    }
}
