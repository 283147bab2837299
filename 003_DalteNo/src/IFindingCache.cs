namespace DalteNo
{
    using System;

    /// <summary>
    /// Represents a cache of findings.
    /// </summary>
    public interface IFindingCache : IDisposable
    {
        /// <summary>
        /// Checks whether a finding exists within a cache.
        /// </summary>
        /// <param name="findingHash">Hash of the finding.</param>
        /// <returns>True if the finding is cached.</returns>
        bool IsFindingCached(long findingHash);
    }
}
