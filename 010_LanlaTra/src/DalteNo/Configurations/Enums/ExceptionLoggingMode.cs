namespace DalteNo.Configurations.Enums
{
    /// <summary>
    /// Off is 0, so an unset value leaves exception logging disabled.
    /// </summary>
    public enum ExceptionLoggingMode
    {
        /// <summary>
        /// Exceptions are not logged by the sensors package.
        /// </summary>
        Off = 0,

        /// <summary>
        /// All exceptions that are thrown by the application are logged.
        /// </summary>
        All = 1,
    }
}
