namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Exchanged by member name.
    /// </summary>
    [DataContract]
    public enum LogType
    {
        /// <summary>
        /// Used for audit events.
        /// </summary>
        AUDIT,

        /// <summary>
        /// Application error events.
        /// </summary>
        ERROR,

        /// <summary>
        /// Security events.
        /// </summary>
        SECURITY
    }
}
