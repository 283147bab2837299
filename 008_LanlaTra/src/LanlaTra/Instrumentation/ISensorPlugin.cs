namespace LanlaTra.Instrumentation
{
    /// <summary>
    /// Called once so the plugin can register its dataflow actions.
    /// </summary>
    public interface ISensorPlugin
    {
        /// <summary>
        /// Initializes the dataflow actions.
        /// </summary>
        void Initialize();
    }
}
