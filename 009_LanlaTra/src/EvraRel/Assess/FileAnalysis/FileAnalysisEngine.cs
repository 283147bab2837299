/*
 * Runs file-based security rules over an application's web.config and ASPX files and reports what
 * they find. Rules whose Id appears in the "assess.disabled_rules" setting are removed first, then
 * config rules and ASPX rules each run against every file their provider returns. Each finding
 * goes into one shared list, with config findings ahead of ASPX findings. Each finding is then
 * stamped with the application path, and the whole list is sent to the reporter in a single call.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Aspx;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using EvraRel.Assess.FileAnalysis.Rules.AspxRules;
using EvraRel.Assess.FileAnalysis.Rules.ConfigRules;

namespace EvraRel.Assess.FileAnalysis
{
	public class FileAnalysisEngine
	{
		private readonly IConfiguration configuration;
		private readonly IWebConfigFileProvider webConfigFileProvider;
		/// <summary>
		/// Not readonly because FilterTogglableRules swaps in a filtered list; the same holds for
		/// aspxFileRules.
		/// </summary>
		private List<IConfigFileRule> configFileRules;
		private readonly IAspxFileProvider aspxFileProvider;
		private List<IAspxFileRule> aspxFileRules;
		private readonly IVulnerabilityReporter vulnerabilityReporter;

		public FileAnalysisEngine(IConfiguration config, IWebConfigFileProvider webConfigFileProvider, List<IConfigFileRule> configFileRules,
			IAspxFileProvider aspxFileProvider, List<IAspxFileRule> aspxFileRules, IVulnerabilityReporter vulnerabilityReporter)
		{
			this.configuration = config;
			this.webConfigFileProvider = webConfigFileProvider;
			this.configFileRules = configFileRules;
			this.aspxFileProvider = aspxFileProvider;
			this.aspxFileRules = aspxFileRules;
			this.vulnerabilityReporter = vulnerabilityReporter;
		}

		public void FindVulnerabilities(string appPhysicalPath, List<string> appDirectories)
		{
			// Filtering runs before either evaluation so disabled rules produce no findings;
			// because it replaces the lists, removed rules stay out on later calls to this same
			// instance.
			FilterTogglableRules();
			List<FindingSensors> findings = new List<FindingSensors>();
			EvaluateWebConfigFiles(appPhysicalPath, appDirectories, findings);
			EvaluateAspxFiles(appPhysicalPath, appDirectories, findings);
			// Every finding from either kind of file gets the application path here, replacing any
			// value a rule may have set.
			for (var i = 0; i < findings.Count; i = i + 1)
			{
				findings[i].ApplicationPath = appPhysicalPath;
			}
			vulnerabilityReporter.SendFindingsWithoutRequest(findings);
		}

		private void FilterTogglableRules()
		{
			var disabledRules = configuration.GetStringArrayValue("assess.disabled_rules");

			// A missing or empty setting leaves both rule lists exactly as given to the
			// constructor.
			if (disabledRules == null || disabledRules.Length == 0)
			{
				return;
			}

			// Ids are matched with default string equality, so case must agree exactly; an entry
			// differing from a rule Id only in case leaves that rule enabled.
			var rulesToDisable = new List<string>(disabledRules);

			var enabledConfigRules = new List<IConfigFileRule>();
			for (var i = 0; i < configFileRules.Count; i = i + 1)
			{
				var rule = configFileRules[i];
				if (!rulesToDisable.Contains(rule.Id))
				{
					enabledConfigRules.Add(rule);
				}
			}
			configFileRules = enabledConfigRules;

			var enabledAspxRules = new List<IAspxFileRule>();

			for (var i = 0; i < aspxFileRules.Count; i = i + 1)
			{
				var rule = aspxFileRules[i];

				// ignore rule if it's defined as disabled
				if (rulesToDisable.Contains(rule.Id))
					continue;

				enabledAspxRules.Add(rule);
			}
			aspxFileRules = enabledAspxRules;
		}

		private void EvaluateWebConfigFiles(string appPhysicalPath, List<string> appDirectories, List<FindingSensors> findings)
		{
			var webConfigFiles = webConfigFileProvider.GetWebConfigFiles(appPhysicalPath, appDirectories);
			foreach (var file in webConfigFiles)
			{
				foreach (var rule in configFileRules)
				{
					var vulnerabilities = rule.Evaluate(file);
					// A null result means the rule found nothing in this file; a config rule can
					// add several findings at once.
					if (vulnerabilities != null)
					{
						findings.AddRange(vulnerabilities);
					}
				}
			}
		}

		private void EvaluateAspxFiles(string appPhysicalPath, List<string> appDirectories, List<FindingSensors> findings)
		{
			var aspxFiles = aspxFileProvider.GetAspxFiles(appPhysicalPath, appDirectories);
			foreach (var file in aspxFiles)
			{
				foreach (var rule in aspxFileRules)
				{
					// Unlike config rules, an ASPX rule yields at most one finding per file.
					var vulnerability = rule.Evaluate(file);
					if (vulnerability != null)
					{
						findings.Add(vulnerability);
					}
				}
			}
		}
	}
}
