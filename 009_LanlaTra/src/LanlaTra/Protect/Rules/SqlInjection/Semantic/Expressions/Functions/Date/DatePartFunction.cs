/*
 * Folds DATEPART calls into integer constants when the first argument reduces to an identifier and
 * the second to a string that DateTimeOffset.TryParse accepts. The identifier goes through
 * DateFunctionsHelper.ParseDatePart, and the switch reads the matching component from the parsed
 * date. Unknown parts give an UnknownSqlExpression. Calls that fail any check go to the base
 * reduction.
 */
using System;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
	public class DatePartFunction : FunctionSqlExpression
	{
		private string functionName = "DATEPART";

		public override string FunctionName
		{
			get { return this.functionName; }
			set { this.functionName = value; }
		}

		protected override SqlExpression Reduce(FunctionParameters parameters)
		{
			if (parameters.Count == 2 &&
			    parameters.TryGetReduced(0, out IdentifierConstantSqlExpression datepartExpression) &&
			    parameters.TryGetReduced(1, out StringConstantSqlExpression dateExpression) &&
			    System.DateTimeOffset.TryParse(dateExpression.Value, out System.DateTimeOffset date))
			{
				var datepart = DateFunctionsHelper.ParseDatePart(datepartExpression.Value);

				switch (datepart)
				{
					case DateFunctionsDatePart.Year:
						return new IntegerConstantSqlExpression { Value = date.Year };
					case DateFunctionsDatePart.Quarter:
						return new IntegerConstantSqlExpression { Value = (date.Month + 2) / 3 };
					case DateFunctionsDatePart.Month:
						// The month number is 1 to 12, where DATENAME returns the month name.
						return new IntegerConstantSqlExpression { Value = date.Month };
					case DateFunctionsDatePart.DayofYear:
						return new IntegerConstantSqlExpression { Value = date.DayOfYear };
					case DateFunctionsDatePart.Day:
						return new IntegerConstantSqlExpression { Value = date.Day };
					case DateFunctionsDatePart.Week:
						return new IntegerConstantSqlExpression { Value = DateFunctionsHelper.GetWeekNumberForDate(date) };
					case DateFunctionsDatePart.WeekDay:
						// DayOfWeek numbers Sunday as 0, so adding 1 gives Sunday 1 through
						// Saturday 7; for example, Wednesday (3) gives 4.
						return new IntegerConstantSqlExpression { Value = (int)date.DayOfWeek + 1 };
					case DateFunctionsDatePart.Hour:
						return new IntegerConstantSqlExpression { Value = date.Hour };
					case DateFunctionsDatePart.Minute:
						return new IntegerConstantSqlExpression { Value = date.Minute };
					case DateFunctionsDatePart.Second:
						return new IntegerConstantSqlExpression { Value = date.Second };
					case DateFunctionsDatePart.Millisecond:
						return new IntegerConstantSqlExpression { Value = date.Millisecond };
					case DateFunctionsDatePart.Microsecond:
						return new IntegerConstantSqlExpression { Value = Convert.ToInt64(date.ToString("ffffff")) };
					case DateFunctionsDatePart.Nanosecond:
						return new IntegerConstantSqlExpression { Value = Convert.ToInt64(date.ToString("fffffff")) * 100 };
					case DateFunctionsDatePart.TZoffset:
						// The offset becomes total minutes: +05:30 gives 5 * 60 + 30 = 330, and
						// -03:30 gives -3 * 60 - 30 = -210, because both TimeSpan components carry
						// the sign.
						return new IntegerConstantSqlExpression { Value = date.Offset.Hours * 60 + date.Offset.Minutes };
					case DateFunctionsDatePart.IsoWeek:
						return new IntegerConstantSqlExpression { Value = DateFunctionsHelper.GetIsoWeekNumberForDate(date) };

					// An unrecognized part name gives an UnknownSqlExpression instead of the base
					// reduction.
					case DateFunctionsDatePart.Unknown:
					default:
						return new UnknownSqlExpression();
				}
			}

			return base.Reduce(parameters);
		}
	}
}
