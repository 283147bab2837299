using System;
using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Callers must handle a null result when no version info is found.
    /// </summary>
    public interface IProfilerFileVersionProvider
    {
        /// <summary>
        /// Find the highest file version for a module that is loaded into the process.
        /// </summary>
        /// <returns>a version object, or null if the file version info is not found</returns>
        Version GetFileVersion(IProcessModuleWrap module);
    }
}
