/*
 * Builds a four-part Version from a module's file version fields, or returns null when the module
 * or its file version info is null.
 */
using System;
using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    public class DefaultProfilerFileVersionProvider : IProfilerFileVersionProvider
    {
        public Version GetFileVersion(IProcessModuleWrap module)
        {
            var fileVersionInfo = module?.FileVersionInfo;
            if (fileVersionInfo != null)
            {
                return new Version(
                    fileVersionInfo.FileMajorPart,
                    fileVersionInfo.FileMinorPart,
                    fileVersionInfo.FileBuildPart,
                    fileVersionInfo.FilePrivatePart
                );
            }
            return null;
        }
    }
}
