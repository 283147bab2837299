using System;
using System.Text;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
	/// <summary>
	/// Represents functions that convert a value into a specified data type.
	/// </summary>
	public abstract class BaseConvertFunction : FunctionSqlExpression
    {
        #region Instance Members

        /// <summary>
        ///     Attempts to reduce the conversion of a value into a specified data type.
        /// </summary>
        /// <param name="dataTypeExpression">A constant expression value that represents the target data type.</param>
        /// <param name="inputExpression">A constant expression value that represents the value to be converted.</param>
        /// <param name="reducedExpression">When the method returns, the reduced expression.</param>
        /// <returns>True if the expression was reduced, otherwise false.</returns>
        protected virtual bool TryReduce(
            DataTypeConstantSqlExpression dataTypeExpression,
            ConstantSqlExpression inputExpression,
            out SqlExpression reducedExpression
        ) =>
            TryReduce(dataTypeExpression, inputExpression, 0, out reducedExpression);

        /// <summary>
        ///     Attempts to reduce the conversion of a value into a specified data type using a specified style.
        /// </summary>
        /// <param name="dataTypeExpression">A constant expression value that represents the target data type.</param>
        /// <param name="inputExpression">A constant expression value that represents the value to be converted.</param>
        /// <param name="style">A number representing the style.</param>
        /// <param name="reducedExpression">When the method returns, the reduced expression.</param>
        /// <returns>True if the expression was reduced, otherwise false.</returns>
        protected virtual bool TryReduce(
            DataTypeConstantSqlExpression dataTypeExpression,
            ConstantSqlExpression inputExpression,
            int style,
            out SqlExpression reducedExpression
        )
        {
            // Null means no reduction. Any type, style or input kind that no branch below handles
            // leaves the result null and returns false.
            reducedExpression = null;
            // Type names are compared in upper case, so "varchar" and "VarChar" match too.
            var typeName = dataTypeExpression.Name.ToUpperInvariant();

            switch (inputExpression)
            {
                case StringConstantSqlExpression constantSqlExpression:
                {
                    switch (typeName)
                    {
                        case "VARCHAR":
                        case "CHAR":
                        {
                            // A string cast to a character type keeps its text and is copied
                            // without context.
                            reducedExpression = constantSqlExpression.CloneWithoutContext();
                            break;
                        }
                        case "VARBINARY":
                        case "BINARY":
                        {
                            switch (style)
                            {
                                // Style 0 hex-encodes the UTF-8 bytes of the text: 'AB' becomes
                                // "0X4142".
                                case 0:
                                {
                                    reducedExpression = new BinaryConstantSqlExpression
                                    {
                                        Value = ToBinaryLiteral(constantSqlExpression.Value)
                                    };
                                    break;
                                }
                                // Styles 1 and 2 take the text as an already written binary
                                // literal and copy it unchanged.
                                case 1:
                                case 2:
                                {
                                    reducedExpression = new BinaryConstantSqlExpression
                                    {
                                        Value = constantSqlExpression.Value
                                    };
                                    break;
                                }
                            }

                            break;
                        }
                    }

                    break;
                }
                // A binary constant's Value holds its literal text, such as "0X4142".
                case BinaryConstantSqlExpression constantSqlExpression:
                {
                    switch (typeName)
                    {
                        case "VARCHAR":
                        case "CHAR":
                        {
                            switch (style)
                            {
                                // Style 0 decodes the hex digits back into UTF-8 text: "0X4142"
                                // becomes "AB".
                                case 0:
                                {
                                    reducedExpression = new StringConstantSqlExpression
                                    {
                                        Value = FromBinaryLiteral(constantSqlExpression.Value)
                                    };
                                    break;
                                }
                                // Styles 1 and 2 keep the literal text itself as the string value.
                                case 1:
                                case 2:
                                {
                                    reducedExpression = new StringConstantSqlExpression
                                    {
                                        Value = constantSqlExpression.Value
                                    };
                                    break;
                                }
                            }

                            break;
                        }
                        case "VARBINARY":
                        case "BINARY":
                        {
                            reducedExpression = constantSqlExpression.CloneWithoutContext();
                            break;
                        }
                    }

                    break;
                }
                // Numbers are folded only into binary types. A cast of a number to a character
                // type is not reduced.
                case NumberConstantSqlExpression constantSqlExpression:
                {
                    switch (typeName)
                    {
                        case "VARBINARY":
                        case "BINARY":
                        {
                            // The number is truncated to int before hex formatting: 255.7 becomes
                            // "0XFF".
                            var truncated = Math.Truncate(constantSqlExpression.CoerceToDecimal());
                            if (truncated >= int.MinValue && truncated <= int.MaxValue)
                            {
                                reducedExpression = new BinaryConstantSqlExpression
                                {
                                    Value = ToBinaryLiteral((int) truncated)
                                };
                            }
                            break;
                        }
                    }

                    break;
                }
            }

            return reducedExpression != null;
        }

        /// <summary>
        /// Each byte is written as two upper-case hex digits with the dashes removed, behind a "0X"
        /// prefix.
        /// </summary>
        private static string ToBinaryLiteral(string value) =>
            $"0X{BitConverter.ToString(Encoding.UTF8.GetBytes(value)).Replace("-", "")}";

        private static string FromBinaryLiteral(string value)
        {
            // The prefix is optional and matched case-insensitively, so "0x41" and "41" both
            // decode.
            if (value.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("0X".Length);
            }

            // Digits are read in pairs. With an odd count, the last digit is ignored, and any
            // non-hex pair makes Convert.ToByte throw.
            var raw = new byte[value.Length / 2];
            for (var i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }

            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Formats the int in upper-case hex with no leading zeros: 10 becomes "0XA".
        /// </summary>
        private static string ToBinaryLiteral(int value) => $"0X{value:X}";

        #endregion
    }
}
