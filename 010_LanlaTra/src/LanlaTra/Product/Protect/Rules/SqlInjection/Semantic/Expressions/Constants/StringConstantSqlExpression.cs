using System;
using System.Globalization;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants {
    /// <summary>
    /// Represents a constant express with a simple string value.
    /// </summary>
    public class StringConstantSqlExpression : ConstantSqlExpression {
        /// <summary>
        /// Gets or sets the value of the string expression.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the data type of the string expression. This should only be used if the string is part of an
        /// insert or update expression, as the string will correspond to a particular data type in the table definition.
        /// </summary>
        public string InferredDataType { get; set; }

        /// <summary>
        /// Gets the string value of this expression.
        /// </summary>
        /// <returns>The string value of this expression.</returns>
        public override string GetStringValue() { return Value; }

        /// <summary>
        /// Creates a new instance of this string constant expression without any of its outer context.
        /// </summary>
        /// <returns>A new instance of this string constant expression without any outer context.</returns>
        public override ConstantSqlExpression CloneWithoutContext() {
            // Only Value is carried into the clone; InferredDataType is left unset on the new
            // instance.
            return new StringConstantSqlExpression() { Value = Value };
        }
    }

    /// <summary>
    /// Provides extension methods for the string constant SQL expression.
    /// </summary>
    public static class StringConstantSqlExpressionHelper {
        /// <summary>
        /// Creates a new string constant expression with the value of the specified date/time using the default date/time 
        /// format for the SQL Server type.
        /// </summary>
        /// <param name="dateTime">The date/time to use for the string constant expression.</param>
        /// <param name="inferredDataType">The data type of the table column this value will be inserted into.</param>
        /// <returns>The new string constant expression conforming to the default SQL Server date/time format.</returns>
        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat(DateTimeOffset dateTime, string inferredDataType) {
            // The Value string is formatted from the column type. For example, 2020-01-02
            // 03:04:05.678 with "datetime" gives "2020-01-02 03:04:05.678".
            return new StringConstantSqlExpression {
                Value = dateTime.ToString(StringConstantSqlExpressionHelper.GetDefaultDateTimeFormat(inferredDataType), CultureInfo.InvariantCulture),
                InferredDataType = inferredDataType
            };
        }

        /// <summary>
        /// Creates a new string constant expression with the value of the specified date/time using the default date/time 
        /// format for the SQL Server type.
        /// </summary>
        /// <param name="dateTime">The date/time to use for the string constant expression.</param>
        /// <param name="inferredDataType">The data type of the table column this value will be inserted into.</param>
        /// <returns>The new string constant expression conforming to the default SQL Server date/time format.</returns>
        public static StringConstantSqlExpression CreateExpressionWithDefaultDateTimeFormat(DateTime dateTime, string inferredDataType) {
            // This is the same as the DateTimeOffset overload. With "datetimeoffset", the "zzz"
            // part takes the DateTime's Kind into account when writing the offset.
            return new StringConstantSqlExpression {
                Value = dateTime.ToString(StringConstantSqlExpressionHelper.GetDefaultDateTimeFormat(inferredDataType), CultureInfo.InvariantCulture),
                InferredDataType = inferredDataType
            };
        }

        /// <summary>
        /// Gets the default date/time format for the specified SQL Server type.
        /// </summary>
        /// <param name="dataType">The SQL Server data type to get the appropriate date/time format for.</param>
        /// <returns>The appropriate date/time format for the specified data type.</returns>
        public static string GetDefaultDateTimeFormat(string dataType) {
            // Matching is exact and case-sensitive, so "DateTime" or "DATETIME" falls through and
            // returns null.
            if (dataType == "datetime") return "yyyy-MM-dd HH:mm:ss.fff";
            if (dataType == "smalldatetime") return "yyyy-MM-dd HH:mm:ss";
            if (dataType == "date") return "yyyy-MM-dd";
            // "time" has no date part. Seven fraction digits give 100-nanosecond precision, for
            // example "03:04:05.6780000".
            if (dataType == "time") return "HH:mm:ss.fffffff";
            // "zzz" writes the offset as signed hours and minutes, for example "+02:00".
            if (dataType == "datetimeoffset") return "yyyy-MM-dd HH:mm:ss.fffffff zzz";
            if (dataType == "datetime2") return "yyyy-MM-dd HH:mm:ss.fffffff";

            // A null result for an unknown or null type passes through to DateTimeOffset.ToString
            // and DateTime.ToString, which then use the general default format.
            return null;
        }

        /// <summary>
        /// Gets the default data format for this string value.
        /// </summary>
        /// <param name="expr">The string constant expression.</param>
        /// <returns>The default date/time format for the inferred data type, or null if there is none.</returns>
        public static string GetDefaultDataFormat(this StringConstantSqlExpression expr) {
            // This returns null when InferredDataType is unset, which is the case for values
            // outside insert or update contexts.
            return StringConstantSqlExpressionHelper.GetDefaultDateTimeFormat(expr.InferredDataType);
        }
    }
}
