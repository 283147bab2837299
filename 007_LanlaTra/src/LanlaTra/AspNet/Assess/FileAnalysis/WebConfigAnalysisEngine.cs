/*
 * Scans web.config files for findings by running each enabled config-file rule against every file,
 * then against each location inside that file. FindVulnerabilities first filters the rules using
 * the "assess.disabled_rules" setting, then gets the files from the provider and passes them to a
 * lazy iterator. Rules run only while the caller enumerates the result, and a rule that throws is
 * logged and skipped. The filtered rule list is written back to the shared field, so later calls
 * start from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
	public class WebConfigAnalysisEngine : IWebConfigAnalysisEngine
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebConfigAnalysisEngine));

		private readonly IConfiguration _config;
		private readonly IWebConfigFileProvider _webConfigFileProvider;

		/// <summary>
		/// Not readonly because RemoveDisabledRules replaces it with the enabled subset.
		/// </summary>
		private List<IConfigFileRule> _configFileRules;

		public WebConfigAnalysisEngine(
			IConfiguration config,
			IWebConfigFileProvider webConfigFileProvider,
			IEnumerable<IConfigFileRule> configFileRules)
		{
			_config = config;
			_webConfigFileProvider = webConfigFileProvider;
			// Copied into a list so it can be counted and iterated repeatedly, once per file and
			// once per location.
			_configFileRules = configFileRules.ToList();
		}

		public IEnumerable<FindingSensors> FindVulnerabilities(
			string appPhysicalPath,
			List<string> appDirectories,
			CancellationToken cancelToken)
		{
			// Filtering runs on every call, before any file is fetched.
			RemoveDisabledRules();

			var webConfigFiles = _webConfigFileProvider.GetWebConfigFiles(appPhysicalPath, appDirectories);

			Logger.Debug(() => $"Evaluating {webConfigFiles.Count} web.config files.");

			// Returned unenumerated: no rule runs until the caller iterates, and the cancel token
			// is read at that time.
			return AnalyzeWebConfigFiles(webConfigFiles, cancelToken);
		}

		private void RemoveDisabledRules()
		{
			Logger.Trace(() => $"Has {_configFileRules.Count} rules.");

			var disabledRuleIds = _config.GetStringArrayValue("assess.disabled_rules");

			// With the setting absent or an empty array, every rule stays enabled.
			if (disabledRuleIds == null || disabledRuleIds.Length == 0)
			{
				return;
			}

			var disabledRuleIdsList = new List<string>(disabledRuleIds);
			var enabledConfigRules = new List<IConfigFileRule>();
			foreach (var rule in _configFileRules)
			{
				// Matching is an exact string comparison on Id; for example, disabled ["a"] with
				// rules a and b keeps only b.
				var isRuleEnabled = !disabledRuleIdsList.Contains(rule.Id);
				Logger.Trace(() => $"Rule '{rule.Id}' enabled:{isRuleEnabled}");
				if (isRuleEnabled)
				{
					enabledConfigRules.Add(rule);
				}
			}
			Logger.Debug(() => $"Has {enabledConfigRules.Count} enabled rules.");
			_configFileRules = enabledConfigRules;
		}

		private IEnumerable<FindingSensors>
			AnalyzeWebConfigFiles(List<IWebConfigFile> webConfigFiles, CancellationToken cancelToken)
		{
			foreach (var file in webConfigFiles)
			{
				// Cancellation is checked only between files, so once a file starts, all its rules
				// and locations finish.
				if (cancelToken.IsCancellationRequested)
				{
					break;
				}

				foreach (var rule in _configFileRules)
				{
					if (!TryAnalyzeWebConfigFile(rule, file, out var findings))
					{
						continue;
					}
					if (findings == null)
					{
						continue;
					}
					foreach (var finding in findings)
					{
						yield return finding;
					}
				}

				// Each location is analysed after all whole-file rules for the same file.
				foreach (var location in file.Locations)
				{
					foreach (var finding in AnalyzeWebConfigLocations(location))
					{
						yield return finding;
					}
				}
			}
		}

		private IEnumerable<FindingSensors>
			AnalyzeWebConfigLocations(IWebConfigFile location)
		{
			foreach (var rule in _configFileRules)
			{
				// Only rules flagged for locations run here, so rules without the flag see just
				// the whole file.
				if (!rule.AppliesToLocations)
				{
					continue;
				}

				if (!TryAnalyzeWebConfigLocation(rule, location, out var findings))
				{
					continue;
				}

				if (findings == null)
				{
					continue;
				}

				foreach (var finding in findings)
				{
					yield return finding;
				}
			}
		}

		private static bool TryAnalyzeWebConfigFile(
			IConfigFileRule rule,
			IWebConfigFile file,
			out IReadOnlyCollection<FindingSensors> findings)
		{
			try
			{
				findings = rule.Evaluate(file);
			}
			catch (Exception e)
			{
				findings = null;
				Logger.Warn(e, $"Error evaluating rule:{rule.Id}");
				Logger.Warn($"File path: {file.FilePath}.");

			}
			// False both when the rule threw and when it returned null, so callers skip either
			// case.
			return findings != null;
		}

		private static bool TryAnalyzeWebConfigLocation(
			IConfigFileRule rule,
			IWebConfigFile location,
			out IReadOnlyCollection<FindingSensors> findings)
		{
			try
			{
				findings = rule.Evaluate(location);
			}
			catch (Exception e)
			{
				findings = null;
				Logger.Warn(e, $"Error evaluating rule:{rule.Id} against location:{location.LocationPath}");
				Logger.Warn($"File path: {location.FilePath}.");
			}
			return findings != null;
		}
	}
}
