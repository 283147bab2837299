using DalteNo.Utilities;

namespace LanlaTra.Utilities
{
    public static class IRuntimeUtilExtensions
    {
        /// <summary>
        /// Returns true if the sensors run under IIS, outside of an Azure
        /// environment and not on .NET Core.
        /// </summary>
        public static bool IsRunningWithService(this IRuntimeUtil runtimeUtil)
        {
            // True only when all three hold: not .NET Core, not Azure, and IIS-only hosting.
            return !runtimeUtil.NetCore && !runtimeUtil.AzureEnvironment && runtimeUtil.IisOnly;
        }
    }
}
