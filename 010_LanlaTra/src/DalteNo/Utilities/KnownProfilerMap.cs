using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Static list for common profiler guids
    /// </summary>
    public static class KnownProfilerMap
    {
        /// <summary>
        /// Attempts to get the friendly name for a given profiler ID.
        /// </summary>
        /// <param name="profilerId">The profiler ID (GUID)</param>
        /// <param name="profilerName">The corresponding friendly name</param>
        /// <returns>True if found, false otherwise</returns>
        public static bool TryGetValue(string profilerId, out string profilerName)
            => WellKnownProfilerGuidMap.TryGetValue(profilerId, out profilerName);

        /// <summary>
        /// Lookups ignore case, so upper- and lower-case forms of the same GUID both match. Keys
        /// are compared exactly as written, braces included, and some keys are names rather than
        /// GUIDs. A duplicate key makes this initializer throw during type initialisation, which
        /// breaks every call to TryGetValue.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> WellKnownProfilerGuidMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // AppDynamics
            { "AppDynamics.AgentProfiler", "AppDynamics Windows" },
            { "{39AEABC1-56A5-405F-B8E7-C3668490DB4A}", "AppDynamics NuGet" },
            { "{57e1aa68-2229-41aa-9931-a6e93bbc64d8}", "AppDynamics Linux" },

            // NewRelic
            { "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}", "NewRelic .NET Framework" },
            { "{FF68FEB9-E58A-4B75-A2B8-90CE7D915A26}", "NewRelic Legacy" },
            { "{36032161-FFC0-4B61-B559-F6C5D41BAE5A}", "NewRelic .NET Core" },

            // Dynatace
            { "DA7CFC47-3E35-4c-4e-B495-534F93B28683", "Dynatrace AppMon" },
            { "{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}", "Dynatrace OneAgent" },

            // Stackify
            { "{de70e25c-02b5-4556-a837-8aa6fe502668}", "Stackify" },

            // Microsoft
            { "{555908D1-A6D7-4695-8E1E-26931D2012F4}", "Microsoft Diagnostic Policy Service" },
            { "{2AA1AA98-2CAA-4FCF-86CE-EFA007737E83}", "Microsoft IntelliTrace" },
            { "{324F817A-7420-4E6D-B3C1-143FBED6D855}", "Microsoft Common Instrumentation Engine" },
            { "{AD5651A8-B5C8-46ca-A11B-E82AEC2B8E78}", "Microsoft SCOM" },

            // DataDog: https://github.com/DataDog/dd-trace-dotnet/blob/e81b740a6a3d2ffc7f25f524cd722a3553fcb942/tracer/build/profiler/NativeLoader/NativeLoader.cs
            { "{846F5F1C-F9AE-4B07-969E-05C26BC060D8}", "DataDog" },

            // Instana
            { "{cf0d821e-299b-5307-a3d8-b283c03916dd}", "Instana\u00A0.NET Core" },
            { "{FA8F1DFF-0B62-4F84-887F-ECAC69A65DD3}", "Instana\u00A0.NET Framework" },

            // Telrario
            { "{EFEB8EE0-6D39-4347-A5FE-4D0C88BC5BC1}", "Telrario .NET Framework" },
            { "{8B2CE134-0948-48CA-A4B2-80DDAD9F5791}", "Telrario .NET Core" },

            // These are just for our own testing, not really of interest to anyone
            { "{CCC7EEBE-2E9B-4BD2-BA03-62FCD7118E39}", "Telrario CIE" },
            { "{D7E4DDD8-FF7E-47D8-AAD5-EF01AA3283A2}", "Telrario CIE CoreCLR" }
        };
    }
}
