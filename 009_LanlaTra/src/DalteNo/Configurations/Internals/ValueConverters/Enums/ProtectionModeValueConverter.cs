/*
 * Parses ProtectionMode settings, accepting whatever the base enum converter accepts plus four
 * aliases matched ignoring case, such as "block" for BLOCKING.
 */
using System;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ProtectionModeValueConverter : BaseEnumValueConverter<ProtectionMode>
    {
        public override bool TryConvert(string value, out object result)
        {
            // The aliases are tried only after the base parse fails, so the base parser wins for
            // any string it understands. A string matching neither leaves result null and returns
            // false.
            return base.TryConvert(value, out result) || ConvertSpecialString(value, out result);
        }

        private static bool ConvertSpecialString(string s, out object result)
        {
            // Ordinal ignore-case comparison, so "Monitor" and "MONITOR" both give MONITORING
            // regardless of culture.
            if (s.Equals("monitor", StringComparison.OrdinalIgnoreCase))
            {
                result = ProtectionMode.MONITORING;
                return true;
            }
            if (s.Equals("block", StringComparison.OrdinalIgnoreCase))
            {
                result = ProtectionMode.BLOCKING;
                return true;
            }
            if (s.Equals("block_at_perimeter", StringComparison.OrdinalIgnoreCase))
            {
                result = ProtectionMode.BLOCK_AT_PERIMETER;
                return true;
            }
            if (s.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                result = ProtectionMode.OFF;
                return true;
            }
            result = null;
            return false;
        }

        protected override ProtectionMode GetDefaultEnumValue() => ProtectionMode.MONITORING;
    }
}
