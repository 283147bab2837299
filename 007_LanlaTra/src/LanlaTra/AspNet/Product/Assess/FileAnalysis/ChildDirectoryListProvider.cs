using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis {
    public partial class ChildDirectoryListProvider : IChildDirectoryListProvider {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ChildDirectoryListProvider));

        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ISensorClient _sensorClient;
        private readonly IFileWrap _fileWrap;
        private readonly ConcurrentDictionary<string, IReadOnlyList<string>> _directoryCache =
            new ConcurrentDictionary<string, IReadOnlyList<string>>();

        public ChildDirectoryListProvider(
            IRuntimeUtil runtimeUtil,
            ISensorClient sensorClient,
            IFileWrap fileWrap
            ) {
            _runtimeUtil = runtimeUtil;
            _sensorClient = sensorClient;
            _fileWrap = fileWrap;
        }

        /// <summary>
        /// A null path returns null rather than an empty list, and it is never cached.
        /// </summary>
        public IReadOnlyList<string> GetChildDirectories(string path) {
            if (path == null) {
                return null;
            }

            // Entries are never evicted. A directory added after the first lookup for a path won't
            // appear until the process restarts.
            if (_directoryCache.TryGetValue(path, out var paths)) {
                Logger.Debug(() => "Using cached value for path '" + path +"'.");
                return paths;
            }


            // If we're using AnalyzeOnly then we cannot rely on the service
            // to provide an up to date list of child directories because we
            // aren't running a full assessment at agent startup. We resort to
            // walking the file system for AnalyzeOnly.
            if (_runtimeUtil.IisOnly && !_runtimeUtil.AzureEnvironment) {
                var directoryList = _sensorClient.GetChildDirectories(path);
                // If the service can provide a list of child directories, (it should
                // be rare that it cannot), we rely on it first.
                if (directoryList.Success && directoryList.Directories != null) {
                    var childDirectories = directoryList.Directories;
                    // Concurrent callers may each query and overwrite the same key. The last
                    // writer wins, which is harmless because the values are equivalent.
                    _directoryCache[path] = childDirectories;
                    return childDirectories;
                }

                Logger.Warn(
                    $@"Failed to obtain list of child directories for application '{path}' from service. Falling back to all child directories from file system."
                );
            }

            var directories = GetDirectoriesFromFileSystem(path);
            // The disk result is cached the same way as a service result, so later calls skip the
            // service too.
            _directoryCache[path] = directories;
            return directories;
        }
    }

}
