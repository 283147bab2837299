/*
 * Collects findings from four analyzers into one list and reports them as a single batch. The
 * analyzers run in a fixed order: server config, web config(s), .aspx pages, then server files.
 * The cancellation token is checked after each stage, and a cancellation there returns without
 * reporting, so findings gathered so far are dropped. Each stage's results are turned into a list
 * before being logged and appended. Nothing is sent when the combined list is empty.
 */
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Reporting;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis
{
	public class FileAnalysisEngine : IFileAnalysisEngine
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("FileAnalysisEngine");

		private readonly IServerConfigAnalysisEngine _serverConfigAnalysisEngine;
		private readonly IWebConfigAnalysisEngine _webConfigAnalysisEngine;
		private readonly IAspxAnalysisEngine _aspxAnalysisEngine;
		private readonly IServerFileAnalysisEngine _serverFileAnalysisEngine;
		private readonly IVulnerabilityReporter _vulnerabilityReporter;

		public FileAnalysisEngine(
			IServerConfigAnalysisEngine serverConfigAnalysisEngine,
			IWebConfigAnalysisEngine webConfigAnalysisEngine,
			IAspxAnalysisEngine aspxAnalysisEngine,
			IServerFileAnalysisEngine serverFileAnalysisEngine,
			IVulnerabilityReporter vulnerabilityReporter)
		{
			_serverConfigAnalysisEngine = serverConfigAnalysisEngine;
			_webConfigAnalysisEngine = webConfigAnalysisEngine;
			_aspxAnalysisEngine = aspxAnalysisEngine;
			_serverFileAnalysisEngine = serverFileAnalysisEngine;
			_vulnerabilityReporter = vulnerabilityReporter;
		}

		/// <summary>
		/// appDirectories may be null, and the debug line then reads 'no' (with 3 entries it reads
		/// '3'). The value goes unchanged to the web config and .aspx analyzers, while the server
		/// file analyzer gets neither path.
		/// </summary>
		public void FindVulnerabilities(
			string appPhysicalPath,
			IReadOnlyList<string> appDirectories,
			CancellationToken cancelToken)
		{
			Logger.Debug(() => $"Starting file analysis for application at:{appPhysicalPath} with '{(appDirectories?.Count.ToString() ?? "no")}' directories.");
			// Shared accumulator that every Run* helper appends to, so the call order below
			// decides the order of findings in the reported batch.
			var vulnerabilities = new List<FindingSensors>();

			// analyze server config first
			RunServerConfigAnalysis(appPhysicalPath, cancelToken, vulnerabilities);
			// Returning here skips both the remaining stages and the report, so a cancelled run
			// reports nothing.
			if (cancelToken.IsCancellationRequested) return;

			// then web config(s)
			RunWebConfigAnalysis(appPhysicalPath, appDirectories, cancelToken, vulnerabilities);
			if (cancelToken.IsCancellationRequested) return;

			// then aspx
			RunAspxAnalysis(appPhysicalPath, appDirectories, cancelToken, vulnerabilities);
			if (cancelToken.IsCancellationRequested) return;

			// then server files
			RunServerFileAnalysis(vulnerabilities, cancelToken);
			if (cancelToken.IsCancellationRequested) return;

			// Skips the reporter call entirely when no stage found anything.
			if (vulnerabilities.Count > 0)
			{
				// All findings go out in one call tagged VulnerabilitySource.FileAnalysis,
				// whichever stage produced them.
				_vulnerabilityReporter.SendFindings(
					vulnerabilities, null, null, VulnerabilitySource.FileAnalysis);
			}

			Logger.Debug("File analysis is complete.");
		}

		private void RunServerConfigAnalysis(string appPhysicalPath, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
		{
			// ToList enumerates the analyzer's sequence here, inside this stage, so the logged
			// count equals the number appended and a lazy sequence is not enumerated twice.
			var serverConfigVulnerabilities = _serverConfigAnalysisEngine.FindVulnerabilities(
				appPhysicalPath, cancelToken).ToList();
			Logger.Debug(() => $"Server config analysis found {serverConfigVulnerabilities.Count} vulnerabilities.");
			vulnerabilities.AddRange(serverConfigVulnerabilities);
		}

		private void RunAspxAnalysis(string appPhysicalPath, IReadOnlyList<string> appDirectories, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
		{
			var aspxVulnerabilities = _aspxAnalysisEngine.FindVulnerabilities(
				appPhysicalPath, appDirectories, cancelToken).ToList();
			Logger.Debug(() => $"File analysis found {aspxVulnerabilities.Count} .aspx vulnerabilities.");
			vulnerabilities.AddRange(aspxVulnerabilities);
		}

		private void RunWebConfigAnalysis(string appPhysicalPath, IReadOnlyList<string> appDirectories, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
		{
			var webConfigVulnerabilities = _webConfigAnalysisEngine.FindVulnerabilities(
				appPhysicalPath, appDirectories, cancelToken).ToList();
			Logger.Debug(() => $"File analysis found {webConfigVulnerabilities.Count} web.config vulnerabilities.");
			vulnerabilities.AddRange(webConfigVulnerabilities);
		}

		/// <summary>
		/// Takes no application path or directory list, unlike the other stages, and its parameter
		/// order puts the accumulator first.
		/// </summary>
		private void RunServerFileAnalysis(List<FindingSensors> vulnerabilities, CancellationToken cancelToken)
		{
			var serverFileVulnerabilities = _serverFileAnalysisEngine.FindVulnerabilities(
				cancelToken).ToList();
			Logger.Debug(() => $"File analysis found {serverFileVulnerabilities.Count} server file vulnerabilities.");
			vulnerabilities.AddRange(serverFileVulnerabilities);
		}
	}
}
