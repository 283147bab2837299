/*
 * Converts a setting into LogLevel by trying the shared enum parse first and then the aliases OFF
 * and ALL; the default is WARN.
 */
using System;

using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class LogLevelValueConverter : BaseEnumValueConverter<LogLevel>
    {
        public override bool TryConvert(string value, out object result)
        {
            // The || short-circuits, so ConvertCustom runs only when the enum parse fails, and it
            // then overwrites result.
            return base.TryConvert(value, out result) || ConvertCustom(value, out result);
        }

        private bool ConvertCustom(string value, out object result)
        {
            // OrdinalIgnoreCase makes "off", "Off" and "OFF" all map to DISABLED; likewise any
            // case of "all" maps to TRACE.
            if (String.Compare(value, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
            {
                result = LogLevel.DISABLED;
                return true;
            }
            if (String.Compare(value, "ALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                result = LogLevel.TRACE;
                return true;
            }

            // Any other text fails with a null result.
            result = null;
            return false;
        }

        protected override LogLevel GetDefaultEnumValue() => LogLevel.WARN;
    }
}
