/*
 * Builds status report tags about profiler chaining, CIE loading, process hosting and disabled
 * assess rules, asking the four getters for each value at call time. Boolean results become "True"
 * or "False" through bool.ToString, and disabled rule names become a compact JSON array. The work
 * is synchronous and returned as a completed task; the cancellation token is not used.
 */
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Telemetry.Data.Getters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Telemetry.StatusReports.TagGenerators
{
    public class SensorsStatusReportTagGenerator : IStatusReportTagGenerator
    {
        private readonly ProfilerChainingGetter _profilerChainingGetter;
        private readonly CieInformationGetter _cieInformationGetter;
        private readonly ProcessHostGetter _processHostGetter;
        private readonly IAssessDisabledRulesGetter _assessDisabledRulesGetter;

        public SensorsStatusReportTagGenerator(
            ProfilerChainingGetter profilerChainingGetter,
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
            // The getters run in the order listed on every call; the initializer uses Add, so the
            // keys must stay distinct or the call throws.
            return Task.FromResult(
                (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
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
                    { "disabledAssessRules", NormalizeStringEnumerable(_assessDisabledRulesGetter.GetDisabledRuleNames()) }
                });
        }

        /// <summary>
        /// JArray.ToString produces indented JSON, and every whitespace character is then removed,
        /// including any inside the names, so ["rule a","rule-b"] becomes ["rulea","rule-b"] and an
        /// empty sequence becomes [].
        /// </summary>
        private static string NormalizeStringEnumerable(IEnumerable<string> value)
        {
            var serializedValue = JArray.FromObject(value).ToString();
            return new string(serializedValue.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
