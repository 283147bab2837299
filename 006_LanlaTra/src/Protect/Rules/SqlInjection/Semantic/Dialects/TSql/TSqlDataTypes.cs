/*
 * Names of T-SQL data types as constant strings. All of them are lower-case type keywords except
 * ClrUdt, which is upper case and contains a space. Because they are const, their values are
 * copied into the code that uses them when it compiles. The class has no other members and holds
 * no state.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class TSqlDataTypes
    {
        public const string Binary = "binary";
        public const string VarBinary = "varbinary";
        public const string Char = "char";
        public const string Varchar = "varchar";
        public const string Nchar = "nchar";
        public const string Nvarchar = "nvarchar";
        public const string DateTime = "datetime";
        public const string SmallDateTime = "smalldatetime";
        public const string Date = "date";
        public const string Time = "time";
        public const string DateTimeOffset = "datetimeoffset";
        public const string DateTime2 = "datetime2";
        public const string Decimal = "decimal";
        public const string Numeric = "numeric";
        public const string Float = "float";
        // ReSharper disable once InconsistentNaming
        public const string Real = "real";
        public const string BigInt = "bigint";
        public const string Int = "int";
        public const string SmallInt = "smallint";
        public const string TinyInt = "tinyint";
        public const string Money = "money";
        public const string SmallMoney = "smallmoney";
        public const string Bit = "bit";
        public const string Timestamp = "timestamp";
        public const string UniqueIdentifier = "uniqueidentifier";
        public const string Image = "image";
        public const string Ntext = "ntext";
        public const string Text = "text";
        public const string SqlVariant = "sql_variant";
        public const string Xml = "xml";
        /// <summary>
        /// This is a label for user-defined CLR types, not a keyword that can be written in SQL, so
        /// it will not match type text taken from a query.
        /// </summary>
        public const string ClrUdt = "CLR UDT";
        public const string HierarchyId = "hierarchyid";
    }
}
