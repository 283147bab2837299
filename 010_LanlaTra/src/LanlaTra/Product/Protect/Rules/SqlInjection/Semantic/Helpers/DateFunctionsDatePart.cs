/*
 * Enumerates the date parts that SQL date functions accept. Unknown comes first and so has value
 * zero, which is what a default-initialized field of this type holds.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers
{
    /// <summary>
    /// SQL Server: https://docs.microsoft.com/en-us/sql/t-sql/functions/datename-transact-sql?view=sql-server-2017
    /// </summary>
    public enum DateFunctionsDatePart
    {
        Unknown,
        Year,
        Quarter,
        Month,
        DayofYear,
        Day,
        Week,
        WeekDay,
        Hour,
        Minute,
        Second,
        Millisecond,
        Microsecond,
        Nanosecond,
        TZoffset,
        IsoWeek
    }
}
