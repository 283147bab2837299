/*
 * Collects profiler-chaining, instrumentation-engine, hosting and disabled-assess-rule facts from
 * the getters into one status-report tag dictionary. The dictionary is rebuilt on every call. Only
 * what the getters keep themselves stays fixed: the hosting type from their construction and the
 * disabled rules after their first read. Booleans appear as "True" or "False", and the disabled
 * rules as a compact JSON array.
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

        public SensorsStatusReportTagGenerator(ProfilerChainingGetter profilerChainingGetter, CieInformationGetter cieInformationGetter,
            ProcessHostGetter processHostGetter, IAssessDisabledRulesGetter assessDisabledRulesGetter)
        {
            _profilerChainingGetter = profilerChainingGetter;
            _cieInformationGetter = cieInformationGetter;
            _processHostGetter = processHostGetter;
            _assessDisabledRulesGetter = assessDisabledRulesGetter;
        }

        public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
        {
            // The chaining GUID, CIE version and hook GUID can be null here, because their getters
            // return null when the value is absent or does not qualify.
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
                { "disabledAssessRules", NormalizeStringEnumerable(_assessDisabledRulesGetter.GetDisabledRuleNames()) }
            };

            return Task.FromResult<IReadOnlyDictionary<string, string>>(tags);
        }

        /// <summary>
        /// Example: names "a" and "b" serialize to an indented multi-line array. Removing every
        /// whitespace character yields ["a","b"], and an empty list yields "[]". Whitespace inside
        /// a name is removed too, so "my rule" becomes "myrule".
        /// </summary>
        private static string NormalizeStringEnumerable(IEnumerable<string> value)
        {
            var trimmedJson = JArray.FromObject(value).ToString();
            return new string(trimmedJson.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
