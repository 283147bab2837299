/*
 * Process module wrapper with file name, module name, and wrapped version information.
 */
using System.Diagnostics;

namespace DalteNo.Wrappers
{
    public interface IProcessModuleWrap
    {
        string FileName { get; }
        string ModuleName { get; }

        IFileVersionInfoWrap FileVersionInfo { get; }
    }
}
