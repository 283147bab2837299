using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Read once from the process environment: FUNCTIONS_WORKER_RUNTIME gives the process mode
    /// ("dotnet" in-process, "dotnet-isolated" out-of-process), APPSETTING_FUNCTIONS_WORKER_RUNTIME
    /// (set only by the Azure host) gives the host, FUNCTIONS_EXTENSION_VERSION ("~4") the version.
    /// </summary>
    public class AzureFunctionsEnvironment : IAzureFunctionsEnvironment
    {
        public AzureFunctionsEnvironment(IEnvironmentWrap environmentWrap)
        {
            var runtimeString = environmentWrap.GetEnvironmentVariable("FUNCTIONS_WORKER_RUNTIME");
            Process = runtimeString == "dotnet"
                ? AzureFunctionsProcess.InProcess
                : runtimeString == "dotnet-isolated"
                    ? AzureFunctionsProcess.OutOfProcess
                    : AzureFunctionsProcess.None;
            if (Process == AzureFunctionsProcess.None)
            {
                return;
            }

            Host = environmentWrap.GetEnvironmentVariable("APPSETTING_FUNCTIONS_WORKER_RUNTIME") != null
                ? AzureFunctionsHost.Azure
                : AzureFunctionsHost.Local;
            AzureFunctionsVersion = environmentWrap.GetEnvironmentVariable("FUNCTIONS_EXTENSION_VERSION")?.TrimStart('~');
            if (int.TryParse(AzureFunctionsVersion?.Split('.')[0], out var major))
            {
                AzureFunctionsMajorVersion = major;
            }
        }

        public AzureFunctionsHost Host { get; }
        public AzureFunctionsProcess Process { get; }
        public bool IsAzureFunctions => Process != AzureFunctionsProcess.None;
        public bool IsAzure => Host == AzureFunctionsHost.Azure;
        public bool IsLocal => Host == AzureFunctionsHost.Local;
        public bool IsInProcess => Process == AzureFunctionsProcess.InProcess;
        public bool IsOutOfProcess => Process == AzureFunctionsProcess.OutOfProcess;
        public bool IsLocalInProcess => IsLocal && IsInProcess;
        public bool IsAzureInProcess => IsAzure && IsInProcess;
        public bool IsLocalOutOfProcess => IsLocal && IsOutOfProcess;
        public bool IsAzureOutOfProcess => IsAzure && IsOutOfProcess;
        public string AzureFunctionsVersion { get; }
        public int? AzureFunctionsMajorVersion { get; }
    }
}
