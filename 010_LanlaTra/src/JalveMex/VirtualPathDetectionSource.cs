namespace JalveMex
{
    /// <summary>
    /// Defines the source of the virtual path was detected from.
    /// </summary>
    public enum VirtualPathDetectionSource
    {
        /// <summary>
        /// Numbering starts explicitly at zero, so the stored values depend on the order of the
        /// members.
        /// </summary>
        IisOutOfProcess = 0,
        IisInProcess,
        SelfHosted,
        Error,
    }
}
