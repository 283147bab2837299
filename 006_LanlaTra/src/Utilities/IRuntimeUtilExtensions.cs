using DalteNo.Utilities;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Extension Methods for DalteNo.Utilities.IRuntimeUtil
    /// </summary>
    public static class IRuntimeUtilExtensions
    {
        /// <summary>
        /// Determines if the current application is running in a webforms IIS Service 
        /// NOT NET CORE  Windows Service, NOT Azure, IIS Only
        /// </summary>
        /// <param name="runtimeUtil"></param>
        /// <returns></returns>
        public static bool IsRunningWithService(this IRuntimeUtil runtimeUtil)
        {
            // True only on non-Core, non-Azure hosts where IisOnly is set.
            return !runtimeUtil.NetCore && !runtimeUtil.AzureEnvironment && runtimeUtil.IisOnly;
        }
    }
}
