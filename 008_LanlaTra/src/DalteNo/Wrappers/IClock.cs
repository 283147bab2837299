using System;

namespace DalteNo.Wrappers
{
    /// <summary>
    /// Provides a time source.
    /// </summary>
    public interface IClock
    {
        DateTimeOffset Now();
        /// <summary>
        /// Kept apart from Now so callers needing an offset of zero do not convert themselves.
        /// </summary>
        DateTimeOffset NowUtc();
    }
}
