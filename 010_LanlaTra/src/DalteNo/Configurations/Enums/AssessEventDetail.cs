namespace DalteNo.Configurations.Enums
{
    /// <summary>
    /// Minimal and Full are documented; Undefined follows them as 2, so code comparing values must
    /// treat 2 as neither.
    /// </summary>
    public enum AssessEventDetail
    {
        /// <summary>
        /// Only line number and file name are recorded when an assessment event occurs.
        /// </summary>
        Minimal = 0,
        /// <summary>
        /// Stack trace, thread name, caller method, and text where the vulnerability was detected are all recorded when an assessment event occurs.
        /// </summary>
        Full = 1,
        Undefined = 2,
    }
}
