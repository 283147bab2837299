/*
 * Converts strings to ProtectionMode by trying the base's case-insensitive enum parse first and
 * then textual aliases such as "monitor" for MONITORING and "block" for BLOCKING. The default is
 * MONITORING.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ProtectionModeValueConverter : BaseEnumValueConverter<ProtectionMode>
    {
        public override bool TryConvert(
            string value, 
            [NotNullWhen(true)] out object result)
        {
            // The alias fallback runs only when the base parse fails, and it then decides the
            // result on its own.
            return base.TryConvert(value, out result) || 
                TryConvertFallback(value, out result);
        }

        private static bool TryConvertFallback(
            string value, 
            [NotNullWhen(true)]out object result)
        {
            // The loop runs once, and its break leads to the failure path.
            while (true)
            {
                // value.Equals is an instance call, so a null value, which the base parse rejects,
                // throws NullReferenceException here.
                if (value.Equals("monitor", StringComparison.OrdinalIgnoreCase))
                {
                    result = ProtectionMode.MONITORING;
                    return true;
                }
                if (value.Equals("block", StringComparison.OrdinalIgnoreCase))
                {
                    result = ProtectionMode.BLOCKING;
                    return true;
                }
                // Each alias must match the whole string, ignoring case, so "Block_At_Perimeter"
                // gives BLOCK_AT_PERIMETER and is never taken for "block".
                if (value.Equals("block_at_perimeter", StringComparison.OrdinalIgnoreCase))
                {
                    result = ProtectionMode.BLOCK_AT_PERIMETER;
                    return true;
                }
                if (value.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    result = ProtectionMode.OFF;
                    return true;
                }
                break;
            }
            result = default;
            return false;
        }

        protected override ProtectionMode GetDefaultEnumValue()
        {
            return ProtectionMode.MONITORING;
        }
    }
}
