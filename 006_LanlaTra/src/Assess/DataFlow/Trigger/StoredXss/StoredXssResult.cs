namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Base result from event access attempts on SQL Read operations.
    /// </summary>
    public record StoredXssResult()
    {
        /// <summary>
        /// Gets a shared NoTaint-result instance that can be leveraged to represent cases that
        /// have been analysed and determines not to be tainted. Use this instead of
        /// new StoredXssResult() wherever possible.
        /// </summary>
        public static StoredXssResult NoTaint { get; } = new StoredXssResult();
    }
}
