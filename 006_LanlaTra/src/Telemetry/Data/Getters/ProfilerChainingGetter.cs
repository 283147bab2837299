/*
 * Reports on another profiler chained with this one, and on the instrumentation engine's raw
 * profiler hook. It reads one environment variable for each: the chained-profiler variable depends
 * on the runtime, and the hook variable does not. Vendor methods give "None" for a null or empty
 * value, the table's vendor for a known key, and "Unknown" otherwise. GUID methods give the value
 * lowercased only when it parses as a GUID or is a table key, and null otherwise. Every call
 * rereads the environment.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Telemetry.Data.Getters
{
    public class ProfilerChainingGetter
    {
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        /// <summary>
        /// Keys are compared ignoring case, so upper- and lowercase forms of a GUID find the same
        /// vendor. Keys that do not parse as GUIDs are matched as exact strings.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> WellKnownProfilerGuidMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AppDynamics.AgentProfiler", "AppDynamics Windows" },
            { "{39AEABC1-56A5-405F-B8E7-C3668490DB4A}", "AppDynamics NuGet" },
            { "{57e1aa68-2229-41aa-9931-a6e93bbc64d8}", "AppDynamics Linux" },
            { "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}", "NewRelic .NET Framework" },
            { "{FF68FEB9-E58A-4B75-A2B8-90CE7D915A26}", "NewRelic Legacy" },
            { "{36032161-FFC0-4B61-B559-F6C5D41BAE5A}", "NewRelic .NET Core" },
            { "DA7CFC47-3E35-4c-4e-B495-534F93B28683", "Dynatrace AppMon" },
            { "{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}", "Dynatrace OneAgent" },
            { "{de70e25c-02b5-4556-a837-8aa6fe502668}", "Stackify" },
            { "{555908D1-A6D7-4695-8E1E-26931D2012F4}", "Microsoft Diagnostic Policy Service" },
            { "{2AA1AA98-2CAA-4FCF-86CE-EFA007737E83}", "Microsoft IntelliTrace" },
            { "{324F817A-7420-4E6D-B3C1-143FBED6D855}", "Microsoft Common Instrumentation Engine" },
            { "{AD5651A8-B5C8-46ca-A11B-E82AEC2B8E78}", "Microsoft SCOM" },
            { "{846F5F1C-F9AE-4B07-969E-05C26BC060D8}", "DataDog" },
            { "{cf0d821e-299b-5307-a3d8-b283c03916dd}", "Instana\u00A0.NET Core" },
            { "{FA8F1DFF-0B62-4F84-887F-ECAC69A65DD3}", "Instana\u00A0.NET Framework" },
            { "{EFEB8EE0-6D39-4347-A5FE-4D0C88BC5BC1}", "Telrario .NET Framework" },
            { "{8B2CE134-0948-48CA-A4B2-80DDAD9F5791}", "Telrario .NET Core" },
            { "{CCC7EEBE-2E9B-4BD2-BA03-62FCD7118E39}", "Telrario CIE" },
            { "{D7E4DDD8-FF7E-47D8-AAD5-EF01AA3283A2}", "Telrario CIE CoreCLR" }
        };

        public ProfilerChainingGetter(IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap)
        {
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
        }

        public bool IsChaining()
        {
            var chainedProfilerGuid = GetChainedProfilerEnvValue();
            // True for any non-empty value, even one that is neither a GUID nor in the table.
            return chainedProfilerGuid != null && !string.IsNullOrEmpty(chainedProfilerGuid);
        }

        public string GetChainingVendor()
        {
            var chainedProfilerGuid = GetChainedProfilerEnvValue();
            // The value is also null when neither runtime flag is set.
            if (string.IsNullOrEmpty(chainedProfilerGuid))
            {
                return "None";
            }

            if (WellKnownProfilerGuidMap.TryGetValue(chainedProfilerGuid, out var vendor))
            {
                return vendor;
            }

            return "Unknown";
        }

        public string GetChainingGuid()
        {
            var chainedProfilerGuid = GetChainedProfilerEnvValue();
            // Example: "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}" is returned as
            // "{71da0a04-7777-4ec6-9643-7d28b46a8a41}".
            return IsValidProfilerId(chainedProfilerGuid) ? chainedProfilerGuid.ToLower() : null;
        }

        private string GetChainedProfilerEnvValue()
        {
            string chainedProfiler = null;
            // The .NET Framework flag is checked first, so its variable wins if both flags are
            // set. With neither flag set, the result is null.
            if (_runtimeUtil.NetFramework)
            {
                chainedProfiler = _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_COR_PROFILER");
            }
            else if (_runtimeUtil.NetCore)
            {
                chainedProfiler = _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_CORECLR_PROFILER");
            }

            return chainedProfiler;
        }

        public string GetNativeProfilerHookVendor()
        {
            // This variable is read regardless of the runtime.
            var chainedProfilerGuid = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

            if (string.IsNullOrEmpty(chainedProfilerGuid))
            {
                return "None";
            }

            if (WellKnownProfilerGuidMap.TryGetValue(chainedProfilerGuid, out var vendor))
            {
                return vendor;
            }

            return "Unknown";
        }

        public string GetNativeProfilerHookGuid()
        {
            var chainedProfilerGuid = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");
            return IsValidProfilerId(chainedProfilerGuid) ? chainedProfilerGuid.ToLower() : null;
        }

        private bool IsValidProfilerId(string guid)
        {
            if (guid == null)
            {
                return false;
            }

            // Guid.TryParse accepts several layouts, with or without braces and hyphens.
            if (Guid.TryParse(guid, out _))
            {
                return true;
            }

            // This admits table keys that are not GUIDs, such as "AppDynamics.AgentProfiler".
            if (WellKnownProfilerGuidMap.ContainsKey(guid))
            {
                return true;
            }

            return false;
        }
    }
}
