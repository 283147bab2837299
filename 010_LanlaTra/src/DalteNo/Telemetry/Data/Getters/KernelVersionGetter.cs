using System.Runtime.InteropServices;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// This class is a simple basic wrapper around <see cref="RuntimeInformation"/>.
    /// </summary>
    public class KernelVersionGetter
    {
        public string GetKernelVersion()
        {
            // The text is whatever the runtime reports for the OS and is not parsed, so its format
            // varies by platform.
            return RuntimeInformation.OSDescription;
        }
    }
}
