/*
 * Converts strings to TeamServerLogLevel by trying the base enum parse first and then two aliases:
 * OFF becomes DISABLED and ALL becomes TRACE. The default is WARN.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class LogLevelValueConverter : BaseEnumValueConverter<TeamServerLogLevel>
    {
        public override bool TryConvert(
            string value, 
            [NotNullWhen(true)]out object result)
        {
            // The fallback runs only when the base parse fails, and it overwrites the result that
            // the base left.
            return base.TryConvert(value, out result) || 
                TryConvertFallback(value, out result);
        }

        private static bool TryConvertFallback(
            string value, 
            [NotNullWhen(true)]out object result)
        {
            // The loop runs once, and its break falls through to the failure path.
            while (true)
            {
                // string.Compare ranks null below any string, so null input ends in failure
                // instead of throwing.
                if (string.Compare(value, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    result = TeamServerLogLevel.DISABLED;
                    return true;
                }
                if (string.Compare(value, "ALL", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    result = TeamServerLogLevel.TRACE;
                    return true;
                }
                break;
            }
            result = default;
            return false;
        }

        protected override TeamServerLogLevel GetDefaultEnumValue()
        {
            return TeamServerLogLevel.WARN;
        }
    }
}
