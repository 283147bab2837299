/*
 * Lists the date parts used by SQL date functions, from year down to nanosecond, plus time zone
 * offset and ISO week; Unknown is 0, which is also the enum's default value.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Helpers
{
    public enum DateFunctionsDatePart
    {
        Unknown = 0,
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
        IsoWeek,
    }
}
