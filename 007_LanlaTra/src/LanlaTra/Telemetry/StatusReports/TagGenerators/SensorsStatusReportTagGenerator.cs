/*
 * Gathers status-report tags describing the profiler and hosting environment: profiler chaining,
 * the CIE's load state and version, the raw native profiler hook, the kind of host process, and
 * the disabled Assess rules. Every value is read from its getter each time CreateTags runs.
 * Boolean answers become "True" or "False" through ToString, and the rule names become a compact
 * JSON array. The dictionary is built synchronously and returned as a completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Telemetry.Data.Getters;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Telemetry.StatusReports.TagGenerators
{
    public class SensorsStatusReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly ProfilerChainingGetter _profilerChainingGetter;
        private readonly CieInformationGetter _cieInformationGetter;
        private readonly ProcessHostGetter _processHostGetter;
        private readonly IAssessDisabledRulesGetter _assessDisabledRulesGetter;

        public SensorsStatusReportTagGenerator(ProfilerChainingGetter profilerChainingGetter,
            CieInformationGetter cieInformationGetter,
            ProcessHostGetter processHostGetter,
            IAssessDisabledRulesGetter assessDisabledRulesGetter)
        {
            _profilerChainingGetter = profilerChainingGetter;
            _cieInformationGetter = cieInformationGetter;
            _processHostGetter = processHostGetter;
            _assessDisabledRulesGetter = assessDisabledRulesGetter;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // The collection initializer calls Add for each entry, so a repeated key here would
            // throw when tags are created.
            var tags = new Dictionary<string, string>
            {
                { "profilerChainingVendor", _profilerChainingGetter.GetChainingVendor() },
                { "profilerChainingGuid", _profilerChainingGetter.GetChainingGuid() },
                { "profilerCieLoaded", _cieInformationGetter.IsCieLoaded().ToString() },
                { "profilerCieVersion", _cieInformationGetter.GetCieVersion() },
                { "cieRawProfilerHookVendor", _profilerChainingGetter.GetNativeProfilerHookVendor() },
                { "cieRawProfilerHookGuid", _profilerChainingGetter.GetNativeProfilerHookGuid() },
                { "hosting_w3wp", _processHostGetter.IsW3wp().ToString() },
                { "hosting_out_of_process", _processHostGetter.IsOutOfProcess().ToString() },
                { "hosting_iis_express", _processHostGetter.IsIisExpress().ToString() },
                { "hosting_owin_hosted", _processHostGetter.IsOwinHosted().ToString() },
                { "disabledAssessRules", NormalizeStringEnumerable(_assessDisabledRulesGetter.GetDisabledRuleNames()) },
            };

            return Task.FromResult<IReadOnlyDictionary<string, string>>(tags);
        }

        /// <summary>
        /// Serializes the names to a JSON array, then strips every whitespace character, including
        /// any inside the names. For example, the names "a" and "b c" print as an indented array
        /// and end up as ["a","bc"].
        /// </summary>
        private static string NormalizeStringEnumerable(IEnumerable<string> value)
        {
            return new string(JArray.FromObject(value).ToString().Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
