/*
 * Reports the chained profiler setting, read from an environment variable chosen by runtime, and
 * the raw profiler hook setting given to the instrumentation engine, read from another variable.
 * Each value becomes a vendor label through a case-insensitive lookup table, or a lowercased
 * identifier when it parses as a GUID or is a table key. The vendor methods answer None for a
 * missing or empty value and Unknown for a value not in the table; the identifier methods answer
 * null.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// Gets information about native profiler chaining and availability for the Telrario Profiler
    /// </summary>
    public class ProfilerChainingGetter
    {
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironment _environment;

        // https://github.com/microsoft/ApplicationInsights-dotnet-server-agent/blob/be24968c47c8a235e46a4e299950cfa7db313d5a/src/DiagSvc/PerfMon/Providers/PerfMonInstaller.cs#L63
        // Initialize dictionary of known profilers, also CCC_COR_PROFILER : <profiler vendor>, e.g. {B4C89B0F-9908-4F73-9F59-0D77C5A06874} : SCOM
        private readonly Dictionary<string, string> _profilerLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
            { "{EFEB8EE0-6D39-4347-A5FE-4D0C88BC5BC1}", "Telrario .NET Framework" },
            { "{8B2CE134-0948-48CA-A4B2-80DDAD9F5791}", "Telrario .NET Core" },
            { "{CCC7EEBE-2E9B-4BD2-BA03-62FCD7118E39}", "Telrario CIE" },
            { "{D7E4DDD8-FF7E-47D8-AAD5-EF01AA3283A2}", "Telrario CIE CoreCLR" },
        };

        /// <summary>
        /// Gets a <see cref="ProfilerChainingGetter"/>
        /// </summary>
        public ProfilerChainingGetter(IRuntimeUtil runtimeUtil, IEnvironment environment)
        {
            this._runtimeUtil = runtimeUtil;
            this._environment = environment;
        }

        public string GetChainingVendor()
        {
            string profilerRaw = GetChainedProfilerEnvValue();

            if (string.IsNullOrEmpty(profilerRaw))
            {
                return "None";
            }

            // The lookup ignores case, so a lowercase form of a listed GUID still maps to its
            // label, but braces must match the form of the key.
            if (_profilerLookup.TryGetValue(profilerRaw, out string profilerVendor))
            {
                return profilerVendor;
            }

            return "Unknown";
        }

        public string GetChainingGuid()
        {
            string profilerRaw = GetChainedProfilerEnvValue();

            // For an unlisted value such as {12345678-ABCD-4EF0-9ABC-DEF012345678},
            // GetChainingVendor returns Unknown while this returns
            // {12345678-abcd-4ef0-9abc-def012345678}.
            if (IsValidProfilerId(profilerRaw))
            {
                // Ensure consistency with regard to braces and case
                return profilerRaw.ToLower();
            }

            return null;
        }

        /// <summary>
        /// Gets information from CCC_COR_PROFILER or CCC_CORECLR_PROFILER depend on the runtime
        /// </summary>
        private string GetChainedProfilerEnvValue()
        {
            string profilerRaw = null;

            // The .NET Framework check comes first, so if both flags were set the framework
            // variable would be read; with neither set the result is null and callers treat it as
            // absent.
            if (this._runtimeUtil.NetFramework)
            {
                profilerRaw = this._environment.GetEnvironmentVariable("TELRARIO_CCC_COR_PROFILER");
            }
            else if (this._runtimeUtil.NetCore)
            {
                profilerRaw = this._environment.GetEnvironmentVariable("TELRARIO_CCC_CORECLR_PROFILER");
            }

            return profilerRaw;
        }

        public string GetNativeProfilerHookVendor()
        {
            // Unlike the chaining methods, this method reads the same variable whatever the
            // runtime.
            string profilerRaw = _environment.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

            if (string.IsNullOrEmpty(profilerRaw))
            {
                return "None";
            }

            if (_profilerLookup.TryGetValue(profilerRaw, out string profilerVendor))
            {
                return profilerVendor;
            }

            return "Unknown";
        }

        public string GetNativeProfilerHookGuid()
        {
            string profilerRaw = _environment.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

            if (IsValidProfilerId(profilerRaw))
            {
                // Ensure consistency with regard to braces and case
                return profilerRaw.ToLower();
            }

            return null;
        }

        /// <summary>
        /// Determines if the profiler id is known either via its GUID or well-known name
        /// </summary>
        private bool IsValidProfilerId(string guid)
        {
            // A null value yields false; an empty string fails both checks below and also yields
            // false.
            if (guid == null)
            {
                return false;
            }

            // Any well-formed GUID passes here whether or not it is in the table; Guid.TryParse
            // accepts it with or without braces.
            if (Guid.TryParse(guid, out var _))
            {
                // Format is a GUID
                return true;
            }

            // Non-GUID keys, such as the name-style entry at the top of the table, pass only
            // through this check, which ignores case.
            if (_profilerLookup.ContainsKey(guid))
            {
                // Name is explicitly in the name list
                return true;
            }

            return false;
        }
    }
}
