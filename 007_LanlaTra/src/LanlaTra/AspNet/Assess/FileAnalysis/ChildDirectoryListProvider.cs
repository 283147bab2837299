/*
 * Returns an application path's child directories and caches each result per path in a concurrent
 * dictionary. Outside IIS-only and Azure modes it first asks the sensor service. If that call
 * fails or returns no list, it falls back to reading the file system. Every caller gets the same
 * cached list instance for a path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.AspNet.NamedPipe;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
	public partial class ChildDirectoryListProvider : IChildDirectoryListProvider
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ChildDirectoryListProvider");

		[NotNull]
		private readonly IRuntimeUtil _runtimeUtil;
		[NotNull]
		private readonly ISensorClient _sensorClient;
		[NotNull]
		private readonly IFileWrap _fileWrap;
		[NotNull]
		private readonly ConcurrentDictionary<string, List<string>> _directoryCache = new ConcurrentDictionary<string, List<string>>();

		public ChildDirectoryListProvider([NotNull] IRuntimeUtil runtimeUtil, [NotNull] ISensorClient sensorClient, [NotNull] IFileWrap fileWrap)
		{
			_runtimeUtil = runtimeUtil;
			_sensorClient = sensorClient;
			_fileWrap = fileWrap;
		}

		[NotNull]
		[ItemNotNull]
		public List<string> GetChildDirectories([NotNull] string path)
		{
			// A cache hit returns the stored list itself, so changes a caller makes to it are seen
			// by later callers.
			if (_directoryCache.TryGetValue(path, out var childDirectories))
			{
				Logger.Debug(() => "ChildDirectoryListProvider.GetChildDirectories - using cached value for: " + path);

				return childDirectories;
			}

			// In IIS-only or Azure mode the service is skipped and the file system is read
			// directly.
			if (!_runtimeUtil.IisOnly && !_runtimeUtil.AzureEnvironment)
			{
				ChildDirectoryList response = _sensorClient.GetChildDirectories(path);
				if (response.Success && response.Directories != null)
				{
					return _directoryCache[path] = response.Directories;
				}

				Logger.Warn($"Failed to obtain list of child directories for application '{path}' from service. " + 
				            "Falling back to all child directories from file system.");
			}

			List<string> directoriesFromFileSystem = GetDirectoriesFromFileSystem(path);

			// The fallback result is cached as well, so the service is not asked again for this
			// path. Two callers racing on an uncached path may both compute it; the indexer
			// assignment lets the last write win without throwing.
			return _directoryCache[path] = directoriesFromFileSystem;
		}
	}
}
