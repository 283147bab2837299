/*
 * Checks ASPX files for findings by running each enabled rule against each file the file provider
 * returns. Rules whose ids appear in the "assess.disabled_rules" setting are dropped before the
 * files are fetched. Filtering and file listing happen at call time, but rule evaluation is lazy
 * and runs only as the caller enumerates the result. A rule that throws is logged and counted as
 * having no finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules;
using LanlaTra.Model.Trace;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
	public class AspxAnalysisEngine : IAspxAnalysisEngine
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("AspxAnalysisEngine");

		[NotNull]
		private readonly IConfiguration _config;
		[NotNull]
		private readonly IAspxFileProvider _aspxFileProvider;
		private List<IAspxFileRule> _aspxFileRules;

		public AspxAnalysisEngine([NotNull] IConfiguration config, [NotNull] IAspxFileProvider aspxFileProvider, [NotNull] IEnumerable<IAspxFileRule> aspxFileRules)
		{
			_config = config;
			_aspxFileProvider = aspxFileProvider;
			_aspxFileRules = aspxFileRules.ToList();
		}

		[NotNull]
		public IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, [CanBeNull] List<string> appDirectories, CancellationToken cancelToken)
		{
			// This overwrites _aspxFileRules, so rules disabled on one call stay removed for every
			// later call on this instance.
			RemoveDisabledRules();

			List<IAspxFile> aspxFiles = _aspxFileProvider.GetAspxFiles(appPhysicalPath, appDirectories);

			Logger.Debug(() => $"Evaluating {aspxFiles.Count} aspx files.");
			return AnalyzeAspxFiles(aspxFiles, cancelToken);
		}

		private void RemoveDisabledRules()
		{
			Logger.Trace(() => $"Has {_aspxFileRules.Count} rules.");
			string[] disabledAspxRules = _config.GetStringArrayValue("assess.disabled_rules");
			// A null or empty setting leaves the rule list unchanged.
			if (disabledAspxRules != null && disabledAspxRules.Length > 0)
			{
				List<string> disabledAspxRulesList = new List<string>(disabledAspxRules);
				var enabledAspxRules = new List<IAspxFileRule>();
				foreach (IAspxFileRule rule in _aspxFileRules)
				{
					// List.Contains compares ids with exact, case-sensitive string equality.
					var isRuleEnabled = !disabledAspxRulesList.Contains(rule.Id);
					Logger.Trace(() => $"Rule '{rule.Id}' enabled:{isRuleEnabled}");

					if (isRuleEnabled)
					{
						enabledAspxRules.Add(rule);
					}
				}

				Logger.Debug(() => $"Has {enabledAspxRules.Count} enabled rules.");

				_aspxFileRules = enabledAspxRules;
			}
		}

		private IEnumerable<FindingSensors> AnalyzeAspxFiles(IEnumerable<IAspxFile> aspxFiles, CancellationToken cancelToken)
		{
			foreach (IAspxFile aspxFile in aspxFiles)
			{
				// Cancellation is checked once per file, so every rule for the current file
				// finishes first; a cancelled enumeration just ends without throwing.
				if (cancelToken.IsCancellationRequested)
				{
					break;
				}

				foreach (IAspxFileRule rule in _aspxFileRules)
				{
					FindingSensors vulnerability;
					// Each file yields at most one finding per rule; rules that throw or return
					// null add nothing.
					if (!TryAnalyzeAspxRule(rule, aspxFile, out vulnerability) || vulnerability == null)
					{
						continue;
					}
					yield return vulnerability;
				}
			}
		}

		/// <summary>
		/// If this caught nothing, one failing rule would end the whole enumeration. Instead its
		/// error is logged with the rule id and file path.
		/// </summary>
		private static bool TryAnalyzeAspxRule(IAspxFileRule rule, IAspxFile aspxFile, out FindingSensors vulnerability)
		{
			try
			{
				vulnerability = rule.Evaluate(aspxFile);
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Error evaluating rule: " + rule.Id + " against a file.");
				Logger.Warn("File: " + aspxFile.FilePath + ".");
				vulnerability = null;
			}

			return vulnerability != null;
		}
	}
}
