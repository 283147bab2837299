using System;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// Collects information on whether the agent is chaining with another profiler by looking for one of our specific
    /// environment variables. These variables would be set by the CLR to specify another profiler that would need
    /// to be initialized and operational.  Note that CEE chaining should have been handled by the CEE itself, but
    /// the environment variables otherwise check out.
    /// </summary>
    public partial class ProfilerChainingGetter
    {
        /*
         * Chaining works thus: There will be an environment variable containing a profiler ID that refers to
         * the next profiler in the chain. We will also potentially have an environment variable for the native
         * hook that will need to be initialized (this is necessary for IIS, where the hook becomes a second
         * environment initialization).
         */

        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;

        public ProfilerChainingGetter(IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap)
        {
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
        }
        
        /// <summary>
        /// Determine whether chaining environment variables exist.
        /// </summary>
        /// <returns></returns>
        public bool IsChaining()
        {
            // Returns true for any non-empty value. The ID's format is not checked here, so
            // GetChainingGuid can still return null when this returns true.
            string profilerId = GetChainedProfilerEnvValue();
            return profilerId != null && !string.IsNullOrEmpty(profilerId);
        }
        
        /// <summary>
        /// Get vendor for the chained profiler
        /// </summary>
        /// <returns></returns>
        public string GetChainingVendor()
        {
            string profilerId = GetChainedProfilerEnvValue();

            // An unset or empty variable reports "None". "Unknown" means a value was present but
            // is not in KnownProfilerMap.
            if (profilerId == null || string.IsNullOrEmpty(profilerId))
            {
                return "None";
            }

            // The lookup uses the raw variable value, without the lowercasing applied in
            // GetChainingGuid.
            if (KnownProfilerMap.TryGetValue(profilerId, out string vendor))
            {
                return vendor;
            }

            return "Unknown";
        }

        /// <summary>
        /// Get chained profiler GUID
        /// </summary>
        /// <returns></returns>
        public string GetChainingGuid()
        {
            string profilerId = GetChainedProfilerEnvValue();

            if (IsValidProfilerId(profilerId))
            {
                // Lowercased so the reported GUID does not depend on how the variable was cased.
                return profilerId.ToLower();
            }
            
            return null;
        }

        private string GetChainedProfilerEnvValue()
        {
            // The .NET Framework variable is checked first. A runtime that is neither Framework
            // nor Core yields null, which every caller treats as no chained profiler.
            if (_runtimeUtil.NetFramework)
            {
                return _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_COR_PROFILER");
            }

            if (_runtimeUtil.NetCore)
            {
                return _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_CORECLR_PROFILER");
            }

            return null;
        }
        
        /// <summary>
        /// Get native profiler vendor
        /// </summary>
        /// <returns></returns>
        public string GetNativeProfilerHookVendor()
        {
            // Read directly regardless of runtime, unlike the chained profiler variable.
            string guid = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");
            
            if (guid == null || string.IsNullOrEmpty(guid))
            {
                return "None";
            }

            if (KnownProfilerMap.TryGetValue(guid, out string vendor))
            {
                return vendor;
            }

            return "Unknown";
        }
        
        /// <summary>
        /// Get native profiler GUID
        /// </summary>
        /// <returns></returns>
        public string GetNativeProfilerHookGuid()
        {
            string profilerId = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

            if (IsValidProfilerId(profilerId))
            {
                return profilerId.ToLower();
            }
            
            return null;
        }
    }
}
