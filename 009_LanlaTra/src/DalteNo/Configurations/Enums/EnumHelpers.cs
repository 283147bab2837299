/*
 * Wraps Enum.Parse in a Try pattern. Failure comes back as false with a default result instead of
 * an exception, except when the type argument is not an enum.
 */
using System;
using DalteNo.Utilities;

namespace DalteNo.Configurations.Enums
{
   public  static class EnumHelpers
   {
      public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct
      {
         return TryParse<TEnum>(value, false, out result);
      }

      public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
      {
         return TryParseEnumInternal<TEnum>(value, ignoreCase, out result);
      }

      private static bool TryParseEnumInternal<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct
      {
         var type = typeof (TEnum);

         // The struct constraint still admits value types that are not enums, so this check throws
         // rather than returning false.
         if (!type.IsEnum)
            throw new ArgumentException("Type '" + type.FullName + "' is not an enum");

         // Null and blank input return false before Enum.Parse is reached.
         if (value == null || value.IsNullOrWhiteSpace())
         {
            result = default(TEnum);
            return false;
         }

         try
         {
            // This will throw an exception if the result is not valid
            result = (TEnum) Enum.Parse(type, value, ignoreCase);
            return true;
         }  
         catch (Exception)
         {
            // Any parse failure, such as an unknown name or a number too large for the enum, ends
            // here with default and false.
            result = default(TEnum);
            return false;
         } 
      }
   }
}
