/*
 * Folds a DATETIMEOFFSETFROMPARTS call into a string constant when its ten arguments all reduce to
 * numeric constants. The result joins a "yyyy-MM-dd HH:mm:ss" date, the fractional text from
 * DateFunctionsHelper, and a signed "hh:mm" offset. A wrong argument count, a non-numeric
 * argument, an offset outside the accepted range, a fraction the helper rejects, or an exception
 * while building the value leaves the call to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using System.Globalization;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/datetimeoffsetfromparts-transact-sql
    public class DateTimeOffsetFromPartsFunction : FunctionSqlExpression
    { 
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "DATETIMEOFFSETFROMPARTS";
       
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 10)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression year) &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression month) &&
                        parameters.TryGetReduced(2, out NumberConstantSqlExpression day) &&
                        parameters.TryGetReduced(3, out NumberConstantSqlExpression hour) &&
                        parameters.TryGetReduced(4, out NumberConstantSqlExpression minute) &&
                        parameters.TryGetReduced(5, out NumberConstantSqlExpression second) &&
                        parameters.TryGetReduced(6, out NumberConstantSqlExpression fraction) &&
                        parameters.TryGetReduced(7, out NumberConstantSqlExpression hourOffset) &&
                        parameters.TryGetReduced(8, out NumberConstantSqlExpression minuteOffset) &&
                        parameters.TryGetReduced(9, out NumberConstantSqlExpression precision))
                    {
                        // The offset is accepted only when the hours lie in -14..14, the minutes
                        // are at most 60 in magnitude, and a non-zero minute value has the same
                        // sign as a non-zero hour value. For example, hours -5 with minutes +30 is
                        // rejected, while hours 0 accepts minutes of either sign.
                        if ((hourOffset.CoerceToDecimal() < new decimal(-14) || hourOffset.CoerceToDecimal() > new decimal(14) ||
                             (minuteOffset.CoerceToDecimal() < 0 && hourOffset.CoerceToDecimal() > 0)) ||
                             (minuteOffset.CoerceToDecimal() > 0 && hourOffset.CoerceToDecimal() < 0) ||
                             (Math.Abs(minuteOffset.CoerceToDecimal()) > new decimal(60) || Math.Abs(minuteOffset.CoerceToDecimal()) < 0))
                        {
                            return base.Reduce(parameters);
                        }

                        // Fraction and precision are truncated to int before the helper builds the
                        // fractional text. When the helper returns false, control falls through to
                        // the base Reduce below.
                        if(DateFunctionsHelper.TryGetFractionalPart((int)fraction.CoerceToDecimal(), (int)precision.CoerceToDecimal(), out string frac))
                        {
                            // The sign comes from the hour value alone, and both magnitudes are
                            // zero-padded to two digits. For example, hours -5 and minutes -30
                            // give "-05:30", and hours 9 with minutes 0 give "+09:00".
                            string offset = string.Format("{0}{1}:{2}",
                                           (hourOffset.CoerceToDecimal() >= 0 ? "+" : "-"),
                                           ((int)Math.Abs(hourOffset.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'),
                                           ((int)Math.Abs(minuteOffset.CoerceToDecimal())).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));

                            // Impossible parts such as month 13 or February 30 make the DateTime
                            // constructor throw. A decimal too large for int makes the cast throw.
                            // Both exceptions land in the catch, which leads to the base Reduce.
                            var date = new DateTime((int)year.CoerceToDecimal(), (int)month.CoerceToDecimal(), (int)day.CoerceToDecimal(), (int)hour.CoerceToDecimal(), (int)minute.CoerceToDecimal(), (int)second.CoerceToDecimal());

                            // For year 2010, month 12, day 31, 14:23:23 and offset 12/30, the
                            // value is "2010-12-31 14:23:23", then the helper's fraction text,
                            // then a space and "+12:30".
                            return new StringConstantSqlExpression
                            {
                                Value = string.Format("{0}{1} {2}", date.ToString("yyyy-MM-dd HH:mm:ss"), frac, offset)
                            };
                        }
                    }
                }
                catch
                {
                    //ignore
                }
            }
            return base.Reduce(parameters);
        }
    }
}
