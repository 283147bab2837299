/*
 * Builds string constants holding a date or time in the default text format of a named SQL date
 * type. It uses the invariant culture, so the output does not vary with the machine's locale. The
 * type name is stored as InferredDataType, and GetDefaultDataFormat looks the format back up from
 * it.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;


namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants

{
    public static class StringConstantSqlExpressionHelper
    {
        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat(DateTimeOffset dateTime, string inferredDataType)
            => new StringConstantSqlExpression
            {
                Value = dateTime.ToString(GetDefaultDateTimeFormat(inferredDataType), CultureInfo.InvariantCulture),
                InferredDataType = inferredDataType
            };

        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat(DateTime dateTime, string inferredDataType)
            => new StringConstantSqlExpression
            {
                Value = dateTime.ToString(GetDefaultDateTimeFormat(inferredDataType), CultureInfo.InvariantCulture),
                InferredDataType = inferredDataType
            };

        /// <summary>
        /// Matching is exact and case-sensitive, and an unknown or null name returns null; ToString
        /// with a null format falls back to the general pattern. datetime keeps three fractional
        /// digits, datetime2 and time keep seven, and datetimeoffset appends the offset as zzz,
        /// such as +02:00.
        /// </summary>
        public static string GetDefaultDateTimeFormat(string dataType)
        {
            switch (dataType)
            {
                case "datetime": return "yyyy-MM-dd HH:mm:ss.fff";
                case "smalldatetime": return "yyyy-MM-dd HH:mm:ss";
                case "date": return "yyyy-MM-dd";
                case "time": return "HH:mm:ss.fffffff";
                case "datetimeoffset": return "yyyy-MM-dd HH:mm:ss.fffffff zzz";
                case "datetime2": return "yyyy-MM-dd HH:mm:ss.fffffff";
                default: return null;
            }
        }
        
        public static string GetDefaultDataFormat(this StringConstantSqlExpression expr)
            => GetDefaultDateTimeFormat(expr.InferredDataType);
    }
}
