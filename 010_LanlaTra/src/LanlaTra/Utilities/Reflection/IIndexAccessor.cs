namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// System.Index accessor type
    /// </summary>
    public interface IIndexAccessor : IObjectAccessor
    {
        /// <summary>
        /// Turns the index into an offset within length, as System.Index does.
        /// </summary>
        int GetOffset(int length);
    }
}
