/*
 * Turns a SQL Server built-in function name into a fresh expression object for that function.
 * Lookup ignores case, and any name not in the table yields an UnknownFunction carrying the name,
 * so Create never hands back null for a non-null name. The clock given to the constructor is
 * captured by the entries for functions that read the current time. Those functions therefore see
 * that clock and not the machine time directly.
 */
using System;
using System.Collections.Generic;
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Only the constructor writes the table, and Create reads it, so an instance can serve any
    /// number of lookups once built.
    /// </summary>
    public class FunctionFactory : IFunctionFactory
    {
        /// <summary>
        /// The values are factories, not instances, so each Create call builds a new object. Two
        /// calls to the same function in one statement therefore never share an expression object.
        /// </summary>
        private readonly Dictionary<string, Func<FunctionSqlExpression>> _functionFactories;

        /// <summary>
        /// The clock is captured only by the CURRENT_TIMESTAMP, GETDATE, GETUTCDATE, SYSDATETIME,
        /// SYSDATETIMEOFFSET and SYSUTCDATETIME entries; every other entry ignores it. Because the
        /// closures depend on this argument, the table is an instance field rather than a static
        /// one.
        /// </summary>
        public FunctionFactory(IClock clock)
        {
            // The collection initializer calls Add for each entry, so a repeated key throws
            // ArgumentException when this factory is constructed. Under OrdinalIgnoreCase, keys
            // that differ only by case count as repeats, so adding a function needs one new line
            // with a name not already present in any casing.
            _functionFactories = new Dictionary<string, Func<FunctionSqlExpression>>(StringComparer.OrdinalIgnoreCase)
            {
                {"CAST", () => new CastFunction()},
                {"CHOOSE", () => new ChooseFunction()},
                {"COALESCE", () => new CoalesceFunction()},
                {"CONVERT", () => new ConvertFunction()},
                {"CURRENT_USER", () => new CurrentUserFunction()},
                {"IIF", () => new IIfFunction()},
                {"ISNULL", () => new IsNullFunction()},
                {"ISNUMERIC", () => new IsNumericFunction()},
                {"NULLIF", () => new NullIfFunction()},
                {"SESSION_USER", () => new SessionUserFunction()},
                {"SESSIONPROPERTY", () => new SessionPropertyFunction()},
                {"SYSTEM_USER", () => new SystemUserFunction()},
                {"USER_NAME", () => new UserNameFunction()},
                {"ABS", () => new AbsFunction()},
                {"ACOS", () => new AcosFunction()},
                {"ASIN", () => new AsinFunction()},
                {"ATAN", () => new AtanFunction()},
                {"ATN2", () => new Atn2Function()},
                {"AVG", () => new AvgFunction()},
                {"CEILING", () => new CeilingFunction()},
                {"COUNT", () => new CountFunction()},
                {"COS", () => new CosFunction()},
                {"COT", () => new CotFunction()},
                {"DEGREES", () => new DegreesFunction()},
                {"EXP", () => new ExpFunction()},
                {"FLOOR", () => new FloorFunction()},
                {"LOG", () => new LogFunction()},
                {"LOG10", () => new Log10Function()},
                {"MAX", () => new MaxFunction()},
                {"MIN", () => new MinFunction()},
                {"PI", () => new PiFunction()},
                {"POWER", () => new PowerFunction()},
                {"RADIANS", () => new RadiansFunction()},
                {"RAND", () => new RandFunction()},
                {"ROUND", () => new RoundFunction()},
                {"SIGN", () => new SignFunction()},
                {"SIN", () => new SinFunction()},
                {"SQRT", () => new SqrtFunction()},
                {"SQUARE", () => new SquareFunction()},
                {"SUM", () => new SumFunction()},
                {"TAN", () => new TanFunction()},
                {"DATEFROMPARTS", () => new DateFromPartsFunction()},
                {"DATETIMEFROMPARTS", () => new DateTimeFromPartsFunction()},
                {"DATETIME2FROMPARTS", () => new DateTime2FromPartsFunction()},
                {"DATETIMEOFFSETFROMPARTS", () => new DateTimeOffsetFromPartsFunction()},
                {"SMALLDATETIMEFROMPARTS", () => new SmallDateTimeFromPartsFunction()},
                {"TIMEFROMPARTS", () => new TimeFromPartsFunction()},
                {"CURRENT_TIMESTAMP", () => new CurrentTimestampFunction(clock)},
                {"GETDATE", () => new GetDateFunction(clock)},
                {"GETUTCDATE", () => new GetUtcDateFunction(clock)},
                {"SYSDATETIME", () => new SysDatetimeFunction(clock)},
                {"SYSDATETIMEOFFSET", () => new SysDatetimeOffsetFunction(clock)},
                {"SYSUTCDATETIME", () => new SysUtcDateTimeFunction(clock)},
                {"DATENAME", () => new DateNameFunction()},
                {"DATEPART", () => new DatePartFunction()},
                {"DAY", () => new DayFunction()},
                {"MONTH", () => new MonthFunction()},
                {"YEAR", () => new YearFunction()},
                {"DATEADD", () => new DateAddFunction()},
                {"DATEDIFF", () => new DateDiffFunction()},
                {"EOMONTH", () => new EndOfMonthFunction()},
                {"ISDATE", () => new IsDateFunction()},
                {"ASCII", () => new AsciiFunction()},
                {"CHAR", () => new CharFunction()},
                {"CHARINDEX", () => new CharIndexFunction()},
                {"CONCAT", () => new ConcatFunction()},
                {"CONCAT_WS", () => new ConcatWsFunction()},
                {"DATALENGTH", () => new DataLengthFunction()},
                {"DIFFERENCE", () => new DifferenceFunction()},
                {"FORMAT", () => new FormatFunction()},
                {"LEFT", () => new LeftFunction()},
                {"LEN", () => new LenFunction()},
                {"LOWER", () => new LowerFunction()},
                {"LTRIM", () => new LTrimFunction()},
                {"NCHAR", () => new NcharFunction()},
                {"PATINDEX", () => new PatIndexFunction()},
                {"QUOTENAME", () => new QuoteNameFunction()},
                {"REPLACE", () => new ReplaceFunction()},
                {"REPLICATE", () => new ReplicateFunction()},
                {"REVERSE", () => new ReverseFunction()},
                {"RIGHT", () => new RightFunction()},
                {"RTRIM", () => new RtrimFunction()},
                {"SOUNDEX", () => new SoundExFunction()},
                {"SPACE", () => new SpaceFunction()},
                {"STR", () => new StrFunction()},
                {"STUFF", () => new StuffFunction()},
                {"SUBSTRING", () => new SubstringFunction()},
                {"TRANSLATE", () => new TranslateFunction()},
                {"TRIM", () => new TrimFunction()},
                {"UNICODE", () => new UnicodeFunction()},
                {"UPPER", () => new UpperFunction()},
            };
        }

        /// <summary>
        /// A null name makes Dictionary.TryGetValue throw ArgumentNullException. For example,
        /// Create("getdate") matches GETDATE and returns a new GetDateFunction bound to the clock,
        /// while Create("OPENROWSET") finds no entry and returns UnknownFunction("OPENROWSET").
        /// </summary>
        public FunctionSqlExpression Create(string functionName)
        {
            if (_functionFactories.TryGetValue(functionName, out var function))
            {
                // Invoking the stored delegate builds a new instance, so the caller owns the
                // result.
                return function();
            }

            // The name is passed through unchanged, so the caller can still see which function was
            // not recognised.
            return new UnknownFunction(functionName);
        }
    }
}
