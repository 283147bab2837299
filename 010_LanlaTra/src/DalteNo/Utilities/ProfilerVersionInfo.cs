/*
 * Plain mutable holder pairing a module name and file path with a Version; the constructor stores
 * all three without null checks.
 */
using System;

namespace DalteNo.Utilities
{
    public class ProfilerVersionInfo
    {
        public string ModuleName { get; set; }
        public string FilePath { get; set; }
        public Version Version { get; set; }

        public ProfilerVersionInfo(string moduleName, string filePath, Version version)
        {
            ModuleName = moduleName;
            FilePath = filePath;
            Version = version;
        }
    }
}
