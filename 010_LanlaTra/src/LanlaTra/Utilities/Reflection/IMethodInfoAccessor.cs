namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// Accessor over a System.Reflection.MethodInfo instance; written from its implementation
    /// (MethodInfoAccessor) and its callers, which use only the members of IObjectAccessor.
    /// </summary>
    public interface IMethodInfoAccessor : IObjectAccessor
    {
    }
}
