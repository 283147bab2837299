namespace DalteNo.Configurations.Enums
{
    /// <summary>
    /// Graduated detail options for Assess events.
    /// </summary>
    public enum AssessEventDetail
    {
        /// <summary>
        /// Confirm details only
        /// </summary>
        Minimal,

        /// <summary>
        /// Report all Assess event details
        /// </summary>
        Full,

        /// <summary>
        /// No reporting
        /// </summary>
        Undefined
    }
}
