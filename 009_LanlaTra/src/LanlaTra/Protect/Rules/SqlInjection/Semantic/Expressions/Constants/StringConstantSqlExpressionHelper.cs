/*
 * Turns date and time values into string constants, formatted for a named date or time type and
 * tagged with that type name. GetDefaultDateTimeFormat maps each type name to a format pattern.
 * The extension method looks up the same pattern for an existing string constant by its
 * InferredDataType.
 */
using System;
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public static class StringConstantSqlExpressionHelper
    {
        /// <summary>
        /// Formats with the invariant culture, so the output does not depend on the machine's
        /// culture.
        /// </summary>
        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat( DateTimeOffset dateTime, string inferredDataType)
        {
            return new StringConstantSqlExpression
            {
                Value = dateTime.ToString( GetDefaultDateTimeFormat( inferredDataType ), CultureInfo.InvariantCulture ),
                InferredDataType = inferredDataType
            };
        }

        /// <summary>
        /// Same as the DateTimeOffset overload, but for a DateTime value.
        /// </summary>
        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat( DateTime dateTime, string inferredDataType )
        {
            return new StringConstantSqlExpression
            {
                Value = dateTime.ToString( GetDefaultDateTimeFormat( inferredDataType ), CultureInfo.InvariantCulture ),
                InferredDataType = inferredDataType
            };
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "DateTime" or null falls to the end and gives
        /// null.
        /// </summary>
        public static string GetDefaultDateTimeFormat( string dataType )
        {
            switch( dataType )
            {
                case "datetime":
                {
                    return "yyyy-MM-dd HH:mm:ss.fff";
                }

                case "smalldatetime":
                {
                    return "yyyy-MM-dd HH:mm:ss";
                }

                case "date":
                {
                    return "yyyy-MM-dd";
                }

                case "time":
                {
                    // Time only, with no date part and seven fraction digits.
                    return "HH:mm:ss.fffffff";
                }

                case "datetimeoffset":
                {
                    // zzz writes the offset as hours and minutes, such as "+02:00".
                    return "yyyy-MM-dd HH:mm:ss.fffffff zzz";
                }

                case "datetime2":
                {
                    return "yyyy-MM-dd HH:mm:ss.fffffff";
                }
            }

            // A null format passed to ToString means the general "G" pattern, so an unknown type
            // still yields text.
            return null;
        }

        /// <summary>
        /// Extension form: finds the pattern for the data type recorded on the constant.
        /// </summary>
        public static string GetDefaultDataFormat( this StringConstantSqlExpression expr )
        {
            return StringConstantSqlExpressionHelper.GetDefaultDateTimeFormat( expr.InferredDataType );
        }
    }
}
