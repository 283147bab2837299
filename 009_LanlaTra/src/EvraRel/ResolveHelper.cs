/*
 * Forwards assembly-resolve hooking to SensorsNetFramework.ResolveHelper and returns its result
 * unchanged.
 */
namespace EvraRel
{
    public static class ResolveHelper
    {
        public static bool HookAssemblyResolve()
        {
            return SensorsNetFramework.ResolveHelper.HookAssemblyResolve();
        }
    }
}
