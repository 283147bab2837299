namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    /// <summary>
    /// NOOP is 0, so a default value does nothing.
    /// </summary>
    [DataContract]
    public enum Operation
    {
        /// <summary>
        /// Do nothing.
        /// </summary>
        NOOP,

        /// <summary>
        /// Disable the rule for interrogation in this application.
        /// </summary>
        DISABLE,
    }
}
