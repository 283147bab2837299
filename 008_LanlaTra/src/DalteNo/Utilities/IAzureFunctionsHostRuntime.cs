/*
 * Host and process-model enums for Azure Functions, each defaulting to None.
 */
namespace DalteNo.Utilities
{
    public enum AzureFunctionsHost
    {
        None,
        Local,
        Azure
    }

    public enum AzureFunctionsProcess
    {
        None,
        InProcess,
        OutOfProcess
    }
}
