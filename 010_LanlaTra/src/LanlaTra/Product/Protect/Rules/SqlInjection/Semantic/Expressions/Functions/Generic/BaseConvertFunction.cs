/*
 * Folds the conversion of a constant SQL value to a named data type into a constant expression of
 * the target kind. TryReduce picks one of three converters by the input's constant kind (string,
 * binary or number) and passes it the lower-cased type name for the TSqlDataTypes group checks.
 * The style value switches binary conversions between the hex of UTF-8 bytes at style 0 and taking
 * the value text as it stands. Each converter returns null when it cannot fold, and TryReduce
 * succeeds only on a non-null result.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using System;
    using System.Globalization;
    using System.Text;

    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql;

    /// <summary>
    /// Subclasses pass in arguments they have already reduced and decide what to return when
    /// TryReduce fails.
    /// </summary>
    public abstract class BaseConvertFunction : FunctionSqlExpression
    {
        /// <summary>
        /// Forwards with style 0, which sends string and binary conversions through the hex of
        /// UTF-8 bytes.
        /// </summary>
        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, ConstantSqlExpression inputExpression, out SqlExpression reducedExpression)
        {
            return TryReduce(dataTypeExpression, inputExpression, 0, out reducedExpression);
        }


        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, ConstantSqlExpression inputExpression, int style, out SqlExpression reducedExpression)
        {
            reducedExpression = null;

            // Every branch ends in break, so the loop body runs exactly once and works as a plain
            // if/else chain.
            while (true)
            {
                if (inputExpression is StringConstantSqlExpression stringInputExpression)
                {
                    string dataType = dataTypeExpression.Name.ToLowerInvariant();

                    reducedExpression = ConvertStrings(style, dataType, stringInputExpression);

                    break;
                }
                else if (inputExpression is BinaryConstantSqlExpression binaryConstantSqlExpression)
                {
                    string dataType = dataTypeExpression.Name.ToLowerInvariant();

                    reducedExpression = ConvertBinary(style, dataType, binaryConstantSqlExpression);

                    break;
                }
                else if (inputExpression is NumberConstantSqlExpression numberConstantSqlExpression)
                {
                    string dataType = dataTypeExpression.Name.ToLowerInvariant();

                    reducedExpression = ConvertNumeric(style, dataType, numberConstantSqlExpression);

                    break;
                }
                else
                {
                    break;
                }
            }

            // An input of any other constant kind, or a converter that returns null, gives false
            // with a null result.
            return reducedExpression != null;
        }


        /// <summary>
        /// Returns null for a target outside the numeric, character and binary groups.
        /// </summary>
        private static SqlExpression ConvertNumeric(int style, string dataType, NumberConstantSqlExpression numberConstantSqlExpression)
        {
            SqlExpression reducedExpression = null;

            if (TSqlDataTypes.IsNumeric(dataType))
            {
                reducedExpression = numberConstantSqlExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsCharString(dataType))
            {
                // The value is written with the invariant culture, so the decimal separator is '.'
                // on every machine.
                reducedExpression = new StringConstantSqlExpression
                {
                    Value = Convert.ToString(numberConstantSqlExpression.CoerceToDecimal(), CultureInfo.InvariantCulture)
                };
            }
            else if (TSqlDataTypes.IsBinary(dataType))
            {
                // 255.7 truncates to 255 and becomes '0XFF', and -1 becomes '0XFFFFFFFF' because
                // an int is formatted by its two's-complement bits. Other styles keep the number
                // as it is.
                if (style == 0)
                {
                    // A number outside the int range is left unreduced.
                    var truncated = Math.Truncate(numberConstantSqlExpression.CoerceToDecimal());
                    if (truncated >= int.MinValue && truncated <= int.MaxValue)
                    {
                        reducedExpression = new BinaryConstantSqlExpression
                        {
                            Value = IntegerToHexString((int)truncated)
                        };
                    }
                }
                else
                {
                    reducedExpression = numberConstantSqlExpression.CloneWithoutContext();
                }
            }

            return reducedExpression;
        }


        /// <summary>
        /// Returns null for a target outside the binary, character and numeric groups, or when a
        /// numeric target fails the style checks or the hex parse.
        /// </summary>
        private static SqlExpression ConvertBinary(int style, string dataType, BinaryConstantSqlExpression binaryConstantSqlExpression)
        {
            SqlExpression reducedExpression = null;

            if (TSqlDataTypes.IsBinary(dataType))
            {
                reducedExpression = binaryConstantSqlExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsCharString(dataType))
            {
                // Style 0 decodes the hex digits as UTF-8 text, while other styles copy the hex
                // text, prefix included, into the string.
                if (style == 0)
                {
                    reducedExpression = new StringConstantSqlExpression
                    {
                        Value = HexStringToString(binaryConstantSqlExpression.Value)
                    };
                }
                else
                {
                    reducedExpression = new StringConstantSqlExpression
                    {
                        Value = binaryConstantSqlExpression.Value
                    };
                }
            }
            else if (TSqlDataTypes.IsNumeric(dataType))
            {
                // Styles 0 and 1 need a 0x prefix in either case, and styles 1 and 2 also need an
                // even character count, so '0x1F3' is refused while '0x1F' gives 31. Other styles
                // skip both checks.
                if (style == 0
                    || style == 1)
                {
                    if (!binaryConstantSqlExpression.Value.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                }

                switch (style)
                {
                    case 1:
                    case 2:
                        if (binaryConstantSqlExpression.Value.Length % 2 == 1)
                        {
                            return null;
                        }
                        break;
                }

                if (TryParseHexStringToInteger(binaryConstantSqlExpression.Value, out long parsedInt))
                {
                    reducedExpression = new IntegerConstantSqlExpression
                    {
                        Value = parsedInt
                    };
                }
            }

            return reducedExpression;
        }


        /// <summary>
        /// Never returns null. A numeric target whose text parses as neither integer nor decimal,
        /// and any other target, keeps the input string, so TryReduce always succeeds for string
        /// input.
        /// </summary>
        private static SqlExpression ConvertStrings(int style, string dataType, StringConstantSqlExpression stringInputExpression)
        {
            SqlExpression reducedExpression = null;

            if (TSqlDataTypes.IsCharString(dataType)
                || TSqlDataTypes.IsDateTimey(dataType))
            {
                reducedExpression = stringInputExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsBinary(dataType))
            {
                // Style 0 stores the UTF-8 bytes as '0X' hex, while other styles take the text
                // itself as the binary value.
                if (style == 0)
                {
                    reducedExpression = new BinaryConstantSqlExpression
                    {
                        Value = StringToHexString(stringInputExpression.Value)
                    };
                }
                else
                {
                    reducedExpression = new BinaryConstantSqlExpression
                    {
                        Value = stringInputExpression.Value
                    };
                }
            }
            else if (TSqlDataTypes.IsNumeric(dataType)
                     && long.TryParse(stringInputExpression.Value, out long parsedInt))
            {
                // Whole numbers such as '42' become an integer constant; '1.5' fails this parse
                // and is read as a decimal below.
                reducedExpression = new IntegerConstantSqlExpression
                {
                    Value = parsedInt
                };
            }
            else if (TSqlDataTypes.IsNumeric(dataType)
                     && decimal.TryParse(stringInputExpression.Value, System.Globalization.NumberStyles.Number,
                         System.Globalization.CultureInfo.InvariantCulture, out decimal parsedFloat))
            {
                // NumberStyles.Number with the invariant culture allows thousands separators and a
                // sign, so '1,234' fails the integer parse but becomes 1234 here.
                reducedExpression = new FloatingConstantSqlExpression
                {
                    Value = parsedFloat
                };
            }
            else
            {
                reducedExpression = stringInputExpression.CloneWithoutContext();
            }

            return reducedExpression;
        }

        /// <summary>
        /// 'AB' gives the bytes 41 and 42, BitConverter writes '41-42', and removing the dashes
        /// yields '0X4142'. An empty string yields '0X'.
        /// </summary>
        private static string StringToHexString(string input)
        {
            var hex = BitConverter.ToString(Encoding.UTF8.GetBytes(input));
            hex = hex.Replace("-", "");

            return "0X" + hex;
        }


        private static string HexStringToString(string hexInput)
        {
            if (hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring($"0X".Length);
            }

            // Two digits make one byte, so an odd trailing digit is dropped: '0x414' yields a
            // single byte.
            var byteArray = new byte[hexInput.Length / 2];

            for (var index = 0; index < byteArray.Length; index++)
            {
                byteArray[index] = Convert.ToByte(hexInput.Substring(index * 2, 2), 16);
            }

            return Encoding.UTF8.GetString(byteArray);
        }


        /// <summary>
        /// Digits are uppercase with no leading zeros, so 10 gives '0XA'.
        /// </summary>
        private static string IntegerToHexString(int input)
        {
            return $"0X{input:X}";
        }


        /// <summary>
        /// Strips an optional prefix and turns any exception from Convert.ToInt64, such as a bad
        /// digit or an overflow, into false with 0. Sixteen digits are read as a two's-complement
        /// long, so 'FFFFFFFFFFFFFFFF' gives -1.
        /// </summary>
        private static bool TryParseHexStringToInteger(string hexInput, out long parsedInt)
        {
            if (hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring($"0X".Length);
            }

            try
            {
                parsedInt = Convert.ToInt64(hexInput, 16);
            }
            catch (Exception)
            {
                parsedInt = 0;
                return false;
            }

            return true;
        }
    }
}
