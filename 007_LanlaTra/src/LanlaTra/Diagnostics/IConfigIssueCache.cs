namespace LanlaTra.Diagnostics
{
    using System.Collections.Generic;

    /// <summary>
    /// Gathers configuration issues from both startup and asynchronous checks, so it must be read
    /// after all of them, not just after settings load.
    /// </summary>
    public interface IConfigIssueCache
    {
        /// <summary>
        /// This retrieves the configuration issues.
        ///
        /// There are multiple checks happening on startup (SettingsLoader) and asynchronously.  Therefore
        /// some configuration parameters might emit errors / warnings at a later time.  This means we cannot simply
        /// dump them out *after* trying to load RemoteSettings.
        ///
        /// USE THIS IN THE SettingsLoader!
        /// </summary>
        IReadOnlyCollection<string> GetConfigIssues();
    }
}
