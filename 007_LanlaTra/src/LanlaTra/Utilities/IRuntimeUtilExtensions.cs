/*
 * Returns true only when NetCore is false, AzureEnvironment is false and IisOnly is true;
 * otherwise false.
 */
using DalteNo.Utilities;

namespace LanlaTra.Utilities
{
    public static class IRuntimeUtilExtensions
    {
            public static bool IsRunningWithService(this IRuntimeUtil runtimeUtil)
        {
            if (runtimeUtil.NetCore == false)
            {
                return !runtimeUtil.AzureEnvironment && runtimeUtil.IisOnly == true;
            }
            return false;
        }
    }
}
