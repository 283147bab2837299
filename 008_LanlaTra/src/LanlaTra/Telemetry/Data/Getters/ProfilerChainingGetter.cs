using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Telemetry.Data.Getters;

/// <summary>
/// Gets values about the chaining profiler to include in telemetry
/// </summary>
public class ProfilerChainingGetter
{
    /// <summary>
    /// The runtime check and the environment are injected, so tests can choose which variable is
    /// read and what it holds.
    /// </summary>
    private readonly IRuntimeUtil _runtimeUtil;
    private readonly IEnvironmentWrap _environmentWrap;

    public ProfilerChainingGetter(IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap)
    {
        _runtimeUtil = runtimeUtil;
        _environmentWrap = environmentWrap;
    }

    /// <summary>
    /// if the ProfilerChainingEnv has a value other than null or empty then we have a chaining profiler.
    /// </summary>
    /// <returns>True if chaining is true, false if it is false.</returns>
    public bool IsChaining()
    {
        var chainedProfilerEnvValue = GetChainedProfilerEnvValue();

        return !string.IsNullOrEmpty(chainedProfilerEnvValue);
    }

    /// <summary>
    /// Returns the name of the chaining vendor, or None if there is no chaining vendor, or Unknown if the
    /// the chaining vendor exists in the environment variable but has a not yet accounted for id.
    /// </summary>
    public string GetChainingVendor()
    {
        var envValue = GetChainedProfilerEnvValue();

        if (string.IsNullOrEmpty(envValue))
        {
            return "None";
        }

        if (KnownProfilerMap.TryGetValue(envValue, out var val))
        {
            return val;
        }

        return "Unknown";
    }

    public string GetChainingGuid()
    {
        var chainedProfilerEnvValue = GetChainedProfilerEnvValue();

        // A value that is set but is neither a parsable GUID nor a KnownProfilerMap key gives null
        // here, even though IsChaining still returns true.
        return IsValidProfilerId(chainedProfilerEnvValue) ? chainedProfilerEnvValue.ToLower() : null;
    }

    /// <summary>
    /// Only .NET Framework and .NET Core read a variable. On any other runtime this returns null,
    /// so IsChaining is false and the vendor is "None".
    /// </summary>
    private string GetChainedProfilerEnvValue()
    {
        string chainedProfilerEnvValue = null;

        if (_runtimeUtil.NetFramework)
        {
            chainedProfilerEnvValue = _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_COR_PROFILER");
        }
        else if (_runtimeUtil.NetCore)
        {
            chainedProfilerEnvValue = _environmentWrap.GetEnvironmentVariable("TELRARIO_CCC_CORECLR_PROFILER");
        }

        return chainedProfilerEnvValue;
    }

    /// <summary>
    /// Returns the guid value from the known profiler map, returns "Unknown" if not found, and returns "None" if
    /// the raw profiler hook environment variable does not exist.
    /// </summary>
    public string GetNativeProfilerHookVendor()
    {
        // This variable is read on every runtime, unlike the chained profiler variables.
        var envValue = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

        if (string.IsNullOrEmpty(envValue))
        {
            return "None";
        }

        if (KnownProfilerMap.TryGetValue(envValue, out var val))
        {
            return val;
        }

        return "Unknown";
    }

    public string GetNativeProfilerHookGuid()
    {
        var rawEnvValue = _environmentWrap.GetEnvironmentVariable("MicrosoftInstrumentationEngine_RawProfilerHook");

        return IsValidProfilerId(rawEnvValue) ? rawEnvValue.ToLower() : null;
    }

    /// <summary>
    /// Verifies even if we do not have the guid, ie, we have an unknown profiler, it is still a well-formed guid
    /// or that we know about it, ie, we have a well known profiler, e.g. the previousProfilerPath is "dotCover..."
    /// </summary>
    /// <param name="guid">The given profiler id</param>
    /// <returns>True if the guid parses, or if the well known id is found in "KnownProfilers"</returns>
    private bool IsValidProfilerId(string guid)
    {
        if (guid == null)
        {
            return false;
        }

        // The text is returned as given, only lowercased. So a braced and a bare form of the same
        // GUID come back as different strings.
        if (System.Guid.TryParse(guid, out _))
        {
            return true;
        }

        if (KnownProfilerMap.TryGetValue(guid, out _))
        {
            return true;
        }

        return false;
    }
}
