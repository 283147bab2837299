namespace NordaRel
{
    /// <summary>
    /// The status of the app as received by the server
    /// </summary>
    // Only Failure and Success are intended to be used externally
    public enum ResponseStatus
    {
        /// <summary>
        /// Status indicating that the request failed. Information is logged for debugging
        /// </summary>
        Failure,
        /// <summary>
        /// Application archived
        /// </summary>
        AppArchived,
        /// <summary>
        /// Authentication failure
        /// </summary>
        AuthenticationError,
        /// <summary>
        /// Status indicating that the request is successful. All is well with the world.
        /// </summary>
        Success,
    }
}
