using System;

namespace DalteNo.Utilities
{
    public static class VersionUtil
    {
        private static Version _currentVersionCache;

        /// <summary>
        /// Not locked, so concurrent first calls may each compute the version. They produce the
        /// same value.
        /// </summary>
        public static Version CurrentVersion => _currentVersionCache ?? (_currentVersionCache = GetCurrentVersion());

        /// <summary>
        /// Retrieves the version of the current assembly.
        /// </summary>
        /// <returns>The assembly version, or 1.0.0.0 if none is set.</returns>
        private static Version GetCurrentVersion()
        {
            Version version = typeof(VersionUtil).Assembly.GetName().Version;
            if (version == null) version = new Version(1, 0, 0, 0);

            return version;
        }
    }
}
