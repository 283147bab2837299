/*
 * Generic enum parsing that reports failure through a bool instead of throwing, with optional
 * case-insensitive matching. Both public overloads route to one helper.
 */
using DalteNo.Utilities;
using System;

namespace DalteNo.CommonConfig.Enums
{
    public static class EnumHelpers
    {
        public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct
        {
            return TryParse(value, false, out result);
        }

		public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
        {
            return TryParseHelper(value, ignoreCase, out result);
		}

        /// <summary>
        /// Blank input and any exception from Enum.Parse both yield false with default(TEnum),
        /// while a non-enum type argument throws instead. Enum.Parse also accepts numeric strings,
        /// so "7" succeeds even if no member has value 7.
        /// </summary>
        private static bool TryParseHelper<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
        {
            var type = typeof(TEnum);
            if (!type.IsEnum)
            {
                throw new ArgumentException("Type '" + type.FullName + "' is not an enum");
            }

			if (value.IsNullOrWhiteSpace())
			{
				result = default;
                return false; //I tried to find the TryParse used by Enum.TryParse and apparently it will throw on an empty string
			}

            try
            {
                result = (TEnum)Enum.Parse(type, value, ignoreCase);
                return true;
            }
            catch (Exception)
            {
                result = default(TEnum);
                return false;
            }
        }
    }
}
