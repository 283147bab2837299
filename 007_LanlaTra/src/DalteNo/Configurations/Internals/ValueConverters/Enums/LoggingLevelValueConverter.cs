/*
 * Converts strings to LoggingLevel by trying the base enum parse first and then aliases: OFF
 * becomes LoggingDisabled, and ALL or TRACE becomes Verbose. The default is Warning.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class LoggingLevelValueConverter : BaseEnumValueConverter<LoggingLevel>
    {
        public override bool TryConvert(
            string value,
            [NotNullWhen(true)]out object result)
        {
            // The base parse comes first, so a string naming a LoggingLevel member, or holding its
            // number, is resolved before any alias is checked.
            return base.TryConvert(value, out result) || 
                TryConvertFallback(value, out result);
        }

        private static bool TryConvertFallback(
            string value, 
            [NotNullWhen(true)] out object result)
        {
            // The loop runs once, and its break leads to the failure path.
            while (true)
            {
                if (string.Compare(value, "OFF", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    result = LoggingLevel.LoggingDisabled;
                    return true;
                }

                // Both comparisons ignore case and must match the whole string, so "trace" and
                // "All" map to Verbose, while "tracing" fails. string.Equals returns false for
                // null.
                if (string.Equals(value, "ALL", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "TRACE", StringComparison.OrdinalIgnoreCase))
                {
                    result = LoggingLevel.Verbose;
                    return true;
                }

                break;
            }
            result = default;
            return false;
        }


        protected override LoggingLevel GetDefaultEnumValue()
        {
            return LoggingLevel.Warning;
        }
    }
}
