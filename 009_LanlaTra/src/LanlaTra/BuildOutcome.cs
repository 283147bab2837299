namespace LanlaTra
{
    /// <summary>
    /// Result of TelrarioHostBuilder.InitializeOnce; check Success before using Host.
    /// </summary>
    public class BuildOutcome<T>
        where T : IBaseTelrarioHost
    {
        private bool _success;
        private T _host;

        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }
        public T Host
        {
            get { return _host; }
            set { _host = value; }
        }
    }
}
