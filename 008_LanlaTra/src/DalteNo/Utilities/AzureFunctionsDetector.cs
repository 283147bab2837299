using System;
using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    public class AzureFunctionsDetector : IAzureFunctionsDetector
    {
        #region Constructors
        public AzureFunctionsDetector(IEnvironmentWrap environmentWrap)
        {
            _environmentWrap = environmentWrap;
        }
        #endregion Constructors

        #region Public Methods
        public AzureFunctionsEnvironment Detect()
        {
            var detectedHost = AzureFunctionsHost.None;
            var detectedProcess = AzureFunctionsProcess.None;

            // Detect whether we are running under Azure Functions.
            var runtimeString = _environmentWrap.GetEnvironmentVariable("FUNCTIONS_WORKER_RUNTIME");
            if (string.IsNullOrEmpty(runtimeString))
            {
                // If this variable is not set, we are NOT running in this environment.
                return new AzureFunctionsEnvironment(detectedHost, detectedProcess);
            }
            else if (runtimeString == "dotnet")
            {
                detectedProcess = AzureFunctionsProcess.InProcess;
            }
            else if (runtimeString == "dotnet-isolated")
            {
                detectedProcess = AzureFunctionsProcess.OutOfProcess;
            }
            else
            {
                throw new Exception($"While detecting Azure Functions environment an unknown value '{runtimeString}' was found in environment variable 'FUNCTIONS_WORKER_RUNTIME'.");
            }

            // Detect the host system.
            // An application will not have this environment variable set when the function app is deployed on its own plan,
            // in which it behaves more like a classic web site or app.
            var hostString = _environmentWrap.GetEnvironmentVariable("APPSETTING_FUNCTIONS_WORKER_RUNTIME");
            detectedHost = hostString != null
                ? AzureFunctionsHost.Consumption
                : AzureFunctionsHost.AppService;

            return new AzureFunctionsEnvironment(detectedHost, detectedProcess);
        }
        #endregion Public Methods

        #region Members
        private readonly IEnvironmentWrap _environmentWrap;
        #endregion Members
    }

    public interface IAzureFunctionsDetector
    {
        AzureFunctionsEnvironment Detect();
    }
}
