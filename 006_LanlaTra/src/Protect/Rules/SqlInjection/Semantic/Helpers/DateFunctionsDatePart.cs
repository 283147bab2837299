namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers
{
    /// <summary>
    /// Date parts that we know about. There may be more for other date functions
    /// </summary>
    public enum DateFunctionsDatePart
    {
        /// <summary>
        /// Unknown is the default value of the enum and stands for any date part not listed here.
        /// </summary>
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
