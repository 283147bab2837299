/*
 * Resolves a SQL function name to a new expression object for that function, so semantic analysis
 * can model calls to recognised built-ins. The constructor builds a case-insensitive table from
 * name to creator delegate, and Create looks a name up in it. Each creator calls new, so every
 * lookup yields a separate instance. The clock given to the constructor is captured only by the
 * creators of the current-time functions. Names missing from the table still produce an
 * expression: an UnknownFunction that carries the name.
 */
using System;
using System.Collections.Generic;
using DalteNo.Wrappers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Holds no state beyond the lookup table, which is filled once in the constructor and only
    /// read afterwards.
    /// </summary>
    public class FunctionFactory : IFunctionFactory
    {
        /// <summary>
        /// Stores delegates rather than instances so each Create call builds a fresh node and no
        /// node is shared between calls.
        /// </summary>
        private readonly Dictionary<string, Func<FunctionSqlExpression>> functionTypes;

        /// <summary>
        /// The clock is not used here directly; only the creator lambdas capture it and pass it on
        /// when they run.
        /// </summary>
        public FunctionFactory(IClock clock)
        {
			// The collection initializer calls Add, so two keys that differ only in letter case
			// would collide under OrdinalIgnoreCase and throw ArgumentException at construction.
			// Of all the entries, only the six current-time functions (CURRENT_TIMESTAMP through
			// SYSUTCDATETIME) receive the clock.
			functionTypes = new Dictionary<string, Func<FunctionSqlExpression>>(StringComparer.OrdinalIgnoreCase)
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
        /// Accepts a name in any letter case and never returns null; unrecognised names fall
        /// through to UnknownFunction.
        /// </summary>
        public FunctionSqlExpression Create(string functionName)
        {
            // The comparer makes the match case-insensitive: "getdate" and "GetDate" both find the
            // GETDATE entry. A null name throws ArgumentNullException from the dictionary.
            if (functionTypes.TryGetValue(functionName, out var creator))
            {
                // Invokes the stored creator, so two calls with "SUM" return two distinct
                // SumFunction objects.
                return creator();
            }

            // An unlisted name such as "NEWID" produces UnknownFunction("NEWID") instead of
            // throwing, so callers always get an expression that keeps the original name.
            return new Functions.UnknownFunction(functionName);
        }
    }
}
