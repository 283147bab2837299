/*
 * Runs four file-based vulnerability analyses for one application in a fixed order and reports
 * their combined findings in a single batch. The order is server config, then web.config, then
 * .aspx, then server file analysis. Each private Run helper asks one injected engine for its
 * findings and appends them to one list owned by FindVulnerabilities. After every stage the
 * cancellation token is checked, and a cancelled run returns without reporting anything, including
 * findings already gathered. Only a non-empty list reaches the reporter, which sends it at once
 * rather than attaching it to a request trace.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public class FileAnalysisEngine : IFileAnalysisEngine
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FileAnalysisEngine");

        private readonly IServerConfigAnalysisEngine _serverConfigAnalysisEngine;
        private readonly IWebConfigAnalysisEngine _webConfigAnalysisEngine;
        private readonly IAspxAnalysisEngine _aspxAnalysisEngine;
        private readonly IServerFileAnalysisEngine _serverFileAnalysisEngine;
        /// <summary>
        /// Called at most once per FindVulnerabilities call, after all four stages have finished
        /// without cancellation.
        /// </summary>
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

        public void FindVulnerabilities(string appPhysicalPath, List<string> appDirectories, CancellationToken cancelToken)
        {
            // A null directory list is logged as "no", for example "with 'no' directories", while
            // a list of 3 gives "with '3' directories"; the list itself is still passed on to the
            // later stages unchanged.
            Logger.Debug(() => "Starting file analysis for application at:"
                + appPhysicalPath + " with '"
                + (appDirectories?.Count.ToString() ?? "no") + "' directories.");

            // This list is shared by all four stages and grows in stage order, so server config
            // findings always come first in what is sent.
            List<FindingSensors> vulnerabilities = new List<FindingSensors>();

            RunServerConfigAnalysis(appPhysicalPath, cancelToken, vulnerabilities);

            // The token is checked again between stages, so a cancellation that arrives during one
            // engine stops the next stage from starting and drops everything collected so far.
            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            RunWebConfigAnalysis(appPhysicalPath, appDirectories, cancelToken, vulnerabilities);

            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            RunAspxAnalysis(appPhysicalPath, appDirectories, cancelToken, vulnerabilities);

            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            // Unlike the other stages, this engine gets only the token and no application path or
            // directory list.
            RunServerFileAnalysis(vulnerabilities, cancelToken);

            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            // With zero findings the reporter is never called, and the completion message is only
            // logged inside this branch.
            if (vulnerabilities.Count > 0)
            {
                // Send vulnerabilities now rather than wait for a request trace so we don't wait for a user
                // to make a request just to send a trace that otherwise could be immediate
                _vulnerabilityReporter.SendFindingsWithoutRequest(vulnerabilities);

                Logger.Debug("File analysis is complete.");
            }
        }

        private void RunServerConfigAnalysis(string appPhysicalPath, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
        {
            // ToList enumerates the engine's result once, so the count in the log and the items
            // added to the shared list come from the same materialized list.
            List<FindingSensors> serverConfigVulnerabilities = _serverConfigAnalysisEngine.FindVulnerabilities(appPhysicalPath, cancelToken).ToList();
            Logger.Debug(() => string.Format("Server config analysis found {0} vulnerabilities.", serverConfigVulnerabilities.Count));

            vulnerabilities.AddRange(serverConfigVulnerabilities);
        }

        private void RunAspxAnalysis(string appPhysicalPath, List<string> appDirectories, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
        {
            List<FindingSensors> aspxVulnerabilities = _aspxAnalysisEngine.FindVulnerabilities(appPhysicalPath, appDirectories, cancelToken).ToList();
            Logger.Debug(() => string.Format("File analysis found {0} .aspx vulnerabilities.", aspxVulnerabilities.Count));

            vulnerabilities.AddRange(aspxVulnerabilities);
        }

        private void RunWebConfigAnalysis(string appPhysicalPath, List<string> appDirectories, CancellationToken cancelToken, List<FindingSensors> vulnerabilities)
        {
            List<FindingSensors> webConfigVulnerabilities = _webConfigAnalysisEngine.FindVulnerabilities(appPhysicalPath, appDirectories, cancelToken).ToList();
            Logger.Debug(() => string.Format("File analysis found {0} web.config vulnerabilities.", webConfigVulnerabilities.Count));

            vulnerabilities.AddRange(webConfigVulnerabilities);
        }

        private void RunServerFileAnalysis(List<FindingSensors> vulnerabilities, CancellationToken cancelToken)
        {
            List<FindingSensors> serverFileVulnerabilities = _serverFileAnalysisEngine.FindVulnerabilities(cancelToken).ToList();
            Logger.Debug(() => string.Format("File analysis found {0} server file vulnerabilities.", serverFileVulnerabilities.Count));

            vulnerabilities.AddRange(serverFileVulnerabilities);
        }
    }
}
