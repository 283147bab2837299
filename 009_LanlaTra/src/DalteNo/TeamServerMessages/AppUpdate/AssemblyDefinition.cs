using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppUpdate
{
    /// <summary>
    /// One loaded assembly as the profiler reports it (written from its callers: LibraryDTM,
    /// updateLibrary and the assembly trackers): its file, hash and dates, and the classes seen in
    /// use.
    /// </summary>
    public class AssemblyDefinition
    {
        private readonly HashSet<string> _usedClasses = new HashSet<string>();

        public string FilePath { get; private set; }
        public string FileHash { get; private set; }
        public string AssemblyFullName { get; private set; }
        public string Version { get; private set; }
        public ulong EpochCompileDate { get; private set; }
        public ulong EpochFileLastModifiedDate { get; private set; }
        public ulong LinesOfCode { get; private set; }
        public int ClassCount { get; private set; }

        public int UsedClassCount
        {
            get { lock (_usedClasses) { return _usedClasses.Count; } }
        }

        /// <summary>
        /// Returns null when the assembly has no module file on disk (dynamic or in-memory
        /// assemblies), so such assemblies are not tracked. A relative module path is taken from
        /// the application's folder.
        /// </summary>
        public static AssemblyDefinition CreateFromProfilerAssemblyInfo(AssemblyUpdateAssembly assemblyInfo, string appPhysicalPath)
        {
            string path = assemblyInfo.Modules.Select(m => m.Path).FirstOrDefault(p => !string.IsNullOrEmpty(p));
            if (path == null)
            {
                return null;
            }

            if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(appPhysicalPath))
            {
                path = Path.Combine(appPhysicalPath, path);
            }

            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return null;
            }

            var definition = new AssemblyDefinition
            {
                FilePath = file.FullName,
                AssemblyFullName = assemblyInfo.Name,
                Version = assemblyInfo.Version,
                ClassCount = assemblyInfo.TotalClasses,
                EpochFileLastModifiedDate = (ulong)DateTimeUtil.ConvertToEpochTime(file.LastWriteTimeUtc)
            };

            using (var stream = file.OpenRead())
            using (var sha1 = SHA1.Create())
            {
                definition.FileHash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                definition.EpochCompileDate = ReadPeTimeStamp(stream);
            }

            definition.AddUsedClasses(assemblyInfo.UsedClasses);
            return definition;
        }

        /// <summary>
        /// The link time of a PE file (COFF header TimeDateStamp, seconds since 1970) in
        /// milliseconds; 0 when the file is no PE image.
        /// </summary>
        private static ulong ReadPeTimeStamp(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (stream.Length < 0x40)
            {
                return 0;
            }

            stream.Position = 0x3C;
            int peOffset = reader.ReadInt32();
            if (peOffset < 0 || peOffset + 12 > stream.Length)
            {
                return 0;
            }

            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            {
                return 0;
            }

            stream.Position = peOffset + 8;
            return reader.ReadUInt32() * 1000UL;
        }

        public void AddUsedClass(string className)
        {
            lock (_usedClasses)
            {
                _usedClasses.Add(className);
            }
        }

        public void AddUsedClasses(IEnumerable<string> classNames)
        {
            lock (_usedClasses)
            {
                _usedClasses.UnionWith(classNames ?? Enumerable.Empty<string>());
            }
        }

        public List<string> GetUsedClassNames()
        {
            lock (_usedClasses)
            {
                return _usedClasses.ToList();
            }
        }
    }
}
