namespace NLog.Internal
{
    using System;
    using System.Diagnostics;

    internal class PortableProcessIDHelper : ProcessIDHelper
    {
        private readonly int _currentProcessId;
        private readonly string _currentProcessFilePath = string.Empty;

        public PortableProcessIDHelper()
        {
            try
            {
#if NETSTANDARD1_3 || NETSTANDARD1_5
                var proc = System.Diagnostics.Process.GetCurrentProcess();
#else
                var proc = Process.GetCurrentProcess();
#endif
                _currentProcessId = proc?.Id ?? 0;
                _currentProcessFilePath = proc?.MainModule.FileName ?? string.Empty;
            }
            catch (Exception ex)
            {
                if (ExceptionHelper.MustBeRethrownImmediately(ex))
                {
                    throw;
                }
            }
        }

        public override int CurrentProcessID => _currentProcessId;

        public override string CurrentProcessFilePath => _currentProcessFilePath;
    }
}
