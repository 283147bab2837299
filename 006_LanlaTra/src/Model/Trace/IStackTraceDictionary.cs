namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Caches stack traces by key.
    /// </summary>
    public interface IStackTraceDictionary
    {
        void ClearCache();

        /// <summary>
        /// Keys are long ids; values hold one string per stack frame.
        /// </summary>
        bool TryGetValue(long key, out string[] value);

        bool TryAdd(long key, string[] value);
    }
}
