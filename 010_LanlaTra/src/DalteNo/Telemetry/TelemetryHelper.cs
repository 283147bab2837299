/*
 * Prefixes a telemetry path suffix with the runtime kind. The service check comes first, so a
 * service on .NET Core gets "dotnet/service/". For example, suffix "x" outside the service on Core
 * gives "dotnet/core/x".
 */
using DalteNo.Utilities;

namespace DalteNo.Telemetry
{
    public class TelemetryHelper : ITelemetryHelper
    {
        private readonly IRuntimeUtil _runtimeUtil;

        public TelemetryHelper(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        public string CreatePath(string pathSuffix)
        {
            if (_runtimeUtil.InsideAgentService)
            {
                return "dotnet/service/" + pathSuffix;
            }

            if (_runtimeUtil.NetCore)
            {
                return "dotnet/core/" + pathSuffix;
            }

            return "dotnet/framework/" + pathSuffix;
        }
    }
}
