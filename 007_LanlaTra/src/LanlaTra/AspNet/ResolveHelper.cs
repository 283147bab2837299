namespace LanlaTra.AspNet;

/// <summary>
/// This class is the external interface for supporting a Telrario Agent
/// that uses PackageReferences for our main internal Telrario dependencies.
/// </summary>
public static class ResolveHelper
{
    /// <summary>
    /// Delegates to the NetFramework helper of the same name, which the global:: qualifier reaches
    /// past this class.
    /// </summary>
    public static bool HookAssemblyResolve()
    {
        return global::LanlaTraNetFramework.ResolveHelper.HookAssemblyResolve();
    }
}
