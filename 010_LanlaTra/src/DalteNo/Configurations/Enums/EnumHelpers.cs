using System;
using System.Runtime.CompilerServices;

namespace DalteNo.Configurations.Enums
{
	public static class EnumHelpers 
	{
		/// <summary>
		/// Parses the enum string value of the given type. Does not ignore casing.
		/// </summary>
		public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct
		{
			return TryParse(value, false, out result);
		}

		/// <summary>
		/// Parses the enum string value of the given type. Ignores casing when <paramref name="ignoreCase"/> is set.
		/// </summary>
		public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
		{
			return TryParseEnum_net3(value, ignoreCase, out result);
		}

		/// <summary>
		/// Non-enum types throw instead of returning false, because that is a caller error, not bad
		/// input.
		/// </summary>
		private static bool TryParseEnum_net3<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
		{
			Type type = typeof(TEnum);
			if (!type.IsEnum)
			{
				throw new ArgumentException($"Type '{type.FullName}' is not an enum");
			}

			// Null, empty and whitespace values give false with the default value.
			if (string.IsNullOrWhiteSpace(value))
			{
				result = default;
				return false;
			}

			try
			{
				result = (TEnum)Enum.Parse(type, value, ignoreCase);
				return true;
			}
			catch (Exception)
			{
				result = default;
				return false;
			}
		}
	}
}
