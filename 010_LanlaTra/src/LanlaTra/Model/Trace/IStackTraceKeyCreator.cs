namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Computes a key for the current call stack without resolving its frames.
    /// </summary>
    public interface IStackTraceKeyCreator
    {
        bool Init();

        long GetHashCodeForCurrentStackTrace();
    }
}
