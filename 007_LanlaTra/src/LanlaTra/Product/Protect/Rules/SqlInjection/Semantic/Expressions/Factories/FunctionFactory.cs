/*
 * Turns a SQL function name into a new expression node for that function. The constructor fills
 * one dictionary per factory instance with a creator delegate for each known name, and Create
 * looks the name up and calls that delegate, so each call yields its own object and two calls
 * never share one. Names not in the table give an UnknownFunction holding the name, so Create
 * never returns null. Only the current-time functions receive the IClockWrap passed to the
 * constructor; every other function is built with no arguments.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings;
using System;
using System.Collections.Generic;
using DalteNo.Wrappers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Callers reach this through IFunctionFactory; the table is fixed once the constructor ends,
    /// since nothing here adds or removes entries.
    /// </summary>
    public class FunctionFactory : IFunctionFactory
    {
        /// <summary>
        /// Keyed by function name with OrdinalIgnoreCase, so "len", "Len" and "LEN" hit the same
        /// entry and the current culture's casing rules play no part. Values are delegates rather
        /// than shared instances so that Create can hand out a fresh node each time.
        /// </summary>
        private readonly Dictionary<string, Func<FunctionSqlExpression>> _functionFactories;

        /// <summary>
        /// The clock is not checked for null here; it is captured by the time-function delegates
        /// and handed to every GetDate, SysDateTime and similar node this factory creates, so all
        /// of them receive the same clock instance.
        /// </summary>
        public FunctionFactory(IClockWrap clockWrap)
        {
            // The collection initializer calls Add for each pair, so an entry whose name matches
            // an existing one, even only by case, throws ArgumentException when the factory is
            // built. Entries are grouped as general and system functions, numeric and aggregate
            // functions, date builders, current-time functions, date-part extractors, date
            // arithmetic, ISDATE and string functions; the order has no effect on lookup. To
            // support another function, add its name and a delegate that returns a new node,
            // passing clockWrap only if the node needs the current time.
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

                                         {"CURRENT_TIMESTAMP", () => new CurrentTimestampFunction(clockWrap)},
                                         {"GETDATE", () => new GetDateFunction(clockWrap)},
                                         {"GETUTCDATE", () => new GetUtcDateFunction(clockWrap)},
                                         {"SYSDATETIME", () => new SysDatetimeFunction(clockWrap)},
                                         {"SYSDATETIMEOFFSET", () => new SysDatetimeOffsetFunction(clockWrap)},
                                         {"SYSUTCDATETIME", () => new SysUtcDateTimeFunction(clockWrap)},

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
                                         {"UPPER", () => new UpperFunction()}
                                     };
        }

        /// <summary>
        /// The name must arrive bare: nothing is trimmed or unbracketed, so " LEN" or "[LEN]" falls
        /// through to UnknownFunction. A null name makes TryGetValue throw ArgumentNullException
        /// instead of producing an unknown function.
        /// </summary>
        public FunctionSqlExpression Create(string functionName)
        {
            // Example: Create("getdate") matches the "GETDATE" key through the case-insensitive
            // comparer and returns a new GetDateFunction built with the stored clock.
            if (_functionFactories.TryGetValue(functionName, out var functionFactory))
            {
                // The delegate runs on every call, so the caller owns the returned node and may
                // change it without affecting later calls.
                return functionFactory();
            }

            // Unrecognised names still produce a node that keeps the original spelling, e.g.
            // Create("MYFUNC") gives UnknownFunction("MYFUNC"), so callers need no null check.
            return new UnknownFunction(functionName);
        }
    }
}
