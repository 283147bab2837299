/*
 * Holds a string constant together with an optional inferred SQL data type, and builds such
 * constants from date and time values. The helpers format a DateTime or DateTimeOffset with the
 * invariant culture, using a format chosen from the data type name.
 */
using System;
using System.Globalization;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants
{
    public class StringConstantSqlExpression : ConstantSqlExpression
    {
        public string Value { get; set; }

        public string InferredDataType { get; set; }

        public override string GetStringValue() => this.Value;

        /// <summary>
        /// The clone copies only Value; InferredDataType is left null.
        /// </summary>
        public override ConstantSqlExpression CloneWithoutContext() => new StringConstantSqlExpression
        { Value = this.Value };
    }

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

        /**
         * SQL Server date formats can be found here: https://docs.microsoft.com/en-us/sql/t-sql/data-types/date-and-time-types?view=sql-server-ver15
         */
        public static string GetDefaultDateTimeFormat(string dataType)
        {
            // Names match exactly and case-sensitively, so "DATETIME" gets no format, and a null
            // format makes ToString fall back to the general format. For example, "date" gives
            // yyyy-MM-dd, which keeps only the date part.
            switch (dataType)
            {
                case "datetime":
                    return "yyyy-MM-dd HH:mm:ss.fff";
                case "smalldatetime":
                    return "yyyy-MM-dd HH:mm:ss";
                case "date":
                    return "yyyy-MM-dd";
                case "time":
                    return "HH:mm:ss.fffffff";
                case "datetimeoffset":
                    return "yyyy-MM-dd HH:mm:ss.fffffff zzz";
                case "datetime2":
                    return "yyyy-MM-dd HH:mm:ss.fffffff";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Extension form that looks up the format from the expression's own InferredDataType.
        /// </summary>
        public static string GetDefaultDataFormat(this StringConstantSqlExpression expr)
            => GetDefaultDateTimeFormat(expr.InferredDataType);
    }
}
