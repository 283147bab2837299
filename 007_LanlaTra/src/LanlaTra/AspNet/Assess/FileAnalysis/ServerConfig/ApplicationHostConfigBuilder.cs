/*
 * Finds applicationHost.config and loads it into an ApplicationHostConfig, reporting success
 * through the Try pattern. TryBuild first works out the path, then rejects classic-pipeline hosts
 * and missing files, and only after that calls TryBuildCore. TryBuildCore reads the file text,
 * parses it with a reader from XmlUtils.CreateSafeXmlReader, and keeps the raw text for line
 * lookups. Each failure logs a warning and returns false with a null result instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;
using LanlaTraNetFramework.Framework;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig
{
	public class ApplicationHostConfigBuilder : IApplicationHostConfigBuilder
	{
		private readonly IFileWrap _fileWrap;
		private readonly IConfigSectionBuilder _configSectionBuilder;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IHttpRuntime _runtime;
		private static readonly ILogger Logger = NLogManager.CreateLogger("ApplicationHostConfigBuilder");

		public ApplicationHostConfigBuilder(
			IFileWrap fileWrap,
			IConfigSectionBuilder configSectionBuilder,
			IRuntimeUtil runtimeUtil,
			IHttpRuntime runtime)
		{
			_fileWrap = fileWrap;
			_configSectionBuilder = configSectionBuilder;
			_runtimeUtil = runtimeUtil;
			_runtime = runtime;
		}

		public bool TryBuild(out IApplicationHostConfig applicationHostConfig)
		{
			// Windows redirects System32 to the 32-bit folder for a non-x64 process on an x64 OS,
			// so the Sysnative alias under the Windows folder is used to reach the real
			// inetsrv\config directory.
			var is32BitAppOn64BitOs = _runtimeUtil.ProcessArchitecture != Architecture.X64 && _runtimeUtil.OsArchitecture == Architecture.X64;

			var clientAccessibleHostConfigPath = Path.Combine(is32BitAppOn64BitOs
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows, Environment.SpecialFolderOption.DoNotVerify), "Sysnative")
				: Environment.SystemDirectory,
			"inetsrv", "config", "applicationHost.config");

			var serverConfigPath = clientAccessibleHostConfigPath;
			if (!_runtime.UsingIntegratedPipeline)
			{
				Logger.Warn("The applicationHost.config is not accessible when executing in a classic request pipeline. Dependent analysis will be suppressed.");
				applicationHostConfig = null;
				return false;
			}
			
			if (!_fileWrap.Exists(serverConfigPath))
			{
				Logger.Warn($"Could not find applicationHost.config at path '{serverConfigPath}'.");
				applicationHostConfig = null;
				return false;
			}

			if (!TryBuildCore(serverConfigPath, out applicationHostConfig))
			{
				Logger.Warn($"Failed to process applicationHost.config at path '{serverConfigPath}'.");
				applicationHostConfig = null;
			}

			return applicationHostConfig != null;
		}
		
		private bool TryBuildCore(string filePath, out IApplicationHostConfig applicationHostConfig)
		{
			try
			{
				var fileContent = _fileWrap.ReadAllText(filePath);
				using (var reader = XmlUtils.CreateSafeXmlReader(fileContent))
				{
					var serverConfigXml = new XmlDocument();
					serverConfigXml.Load(reader);
					// The line parser is given the same text the document was loaded from, so the
					// line numbers it reports match the sections that ApplicationHostConfig
					// builds.
					var lineParser = new XmlFileLineParser(fileContent);
					applicationHostConfig = new ApplicationHostConfig(lineParser, _configSectionBuilder, serverConfigXml, filePath);
				}
			}
			catch (Exception e)
			{
				// An exception from reading, from parsing, or from the ApplicationHostConfig
				// constructor (which already parses custom headers) ends up here as a false
				// result.
				Logger.Warn(e, "A handled error occured while reading the server configuration file. Content under this location will not be analyzed.");
				Logger.Warn($"File path: '{filePath}'.");
				applicationHostConfig = null;
			}

			return applicationHostConfig != null;
		}
	}
}
