namespace DalteNo.CommonConfig
{
    /// <summary>
    /// How to send assessment information back to the teamserver.
    /// 
    /// Be careful when changing this - the server will only accept known values.
    /// </summary>
    public enum AssessEventDetail
    {
        /// <summary>
        /// Order fixes the underlying ints; the server accepts only known values.
        /// </summary>
        Minimal, // send only event data that has not yet been sent. no new trace information.
        Full, // send full events for every vuln. (no support for reduced per-request traces)
        /// <summary>
        /// Last member so the existing values keep their numbers.
        /// </summary>
        Undefined // configuration value not found - behaved based on legacy config keys
    }
}
