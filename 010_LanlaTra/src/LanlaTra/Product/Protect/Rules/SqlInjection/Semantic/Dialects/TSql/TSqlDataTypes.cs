/*
 * Sorts T-SQL data type names into binary, numeric, character-string and date/time groups. The
 * constants hold the type names, and the static predicates compare a caller's type text against
 * them, ignoring case. Three of the four predicates match by prefix, so a length or precision
 * suffix still counts, while the date/time check needs the whole name.
 */
using System;

using DalteNo.Utilities;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class TSqlDataTypes
    {
        /// <summary>
        /// Names are lowercase, so the exact comparison in IsDateTimey can work on a lowercased
        /// input.
        /// </summary>
        public const string Binary           = "binary";
        public const string VarBinary        = "varbinary";
        public const string Char             = "char";
        public const string Varchar          = "varchar";
        public const string Nchar            = "nchar";
        public const string Nvarchar         = "nvarchar";
        public const string DateTime         = "datetime";
        public const string SmallDateTime    = "smalldatetime";
        public const string Date             = "date";
        public const string Time             = "time";
        public const string DateTimeOffset   = "datetimeoffset";
        public const string DateTime2        = "datetime2";
        public const string Decimal          = "decimal";
        public const string Numeric          = "numeric";
        public const string Float            = "float";
        public const string Real             = "real";
        public const string BigInt           = "bigint";
        public const string Int              = "int";
        public const string SmallInt         = "smallint";
        public const string TinyInt          = "tinyint";
        public const string Money            = "money";
        public const string SmallMoney       = "smallmoney";
        public const string Bit              = "bit";
        public const string Timestamp        = "timestamp";
        public const string UniqueIdentifier = "uniqueidentifier";
        public const string Image            = "image";
        public const string Ntext            = "ntext";
        public const string Text             = "text";
        public const string SqlVariant       = "sql_variant";
        public const string Xml              = "xml";
        /// <summary>
        /// Unlike the others, this name is uppercase and contains a space, and no predicate here
        /// uses it.
        /// </summary>
        public const string ClrUdt           = "CLR UDT";
        public const string HierarchyId      = "hierarchyid";

        /// <summary>
        /// Types whose size is fixed, so they never carry a length or precision suffix; IsNumeric
        /// passes them to StringUtil.ContainsAnyOf rather than testing them by prefix.
        /// </summary>
        private static readonly string[] NumericConstantLengthTypes =
            {Real, BigInt, Int, TinyInt, SmallInt, Bit, Money, SmallMoney};

        /// <summary>
        /// Prefix match, so "varbinary(max)" and "BINARY(16)" both return true. A null dataType
        /// throws on the StartsWith call.
        /// </summary>
        public static bool IsBinary(string dataType) => dataType.StartsWith(Binary,    StringComparison.OrdinalIgnoreCase)
                                                     || dataType.StartsWith(VarBinary, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Decimal, numeric and float are tested by prefix so that forms such as "decimal(10,2)" or
        /// "float(53)" match.
        /// </summary>
        public static bool IsNumeric(string dataType) => StringUtil.ContainsAnyOf(dataType, NumericConstantLengthTypes
                                                                              , StringComparison.OrdinalIgnoreCase)
                                                       || dataType.StartsWith(Decimal, StringComparison.OrdinalIgnoreCase)
                                                       || dataType.StartsWith(Numeric, StringComparison.OrdinalIgnoreCase)
                                                       || dataType.StartsWith(Float,   StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both single-byte and Unicode forms are listed because "nchar" and "nvarchar" do not
        /// start with "char" or "varchar"; "varchar(50)" matches by prefix.
        /// </summary>
        public static bool IsCharString(string dataType) => dataType.StartsWith(Char,    StringComparison.OrdinalIgnoreCase)
                                                         || dataType.StartsWith(Varchar, StringComparison.OrdinalIgnoreCase)
                                                         || dataType.StartsWith(Nchar,   StringComparison.OrdinalIgnoreCase)
                                                         || dataType.StartsWith(Nvarchar, StringComparison.OrdinalIgnoreCase);

        public static bool IsDateTimey(string dataType)
        {
            // The whole lowercased text must equal a name, so "DateTime" matches but
            // "datetime2(7)" or "time(3)" returns false.
            var dataTypeTrimmed = dataType.ToLowerInvariant();
            return dataTypeTrimmed == DateTime
                || dataTypeTrimmed == DateTime2
                || dataTypeTrimmed == DateTimeOffset
                || dataTypeTrimmed == SmallDateTime
                || dataTypeTrimmed == Date
                || dataTypeTrimmed == Time;
        }
    }
}
