namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using System;
    using Constants;
    using Dialects.TSql;
    /// <summary>
    /// Base convert/cast statement functions.
    /// </summary>
    public abstract class BaseConvertFunction : FunctionSqlExpression
    {
        /// <summary>
        /// Attempt to convert the input expression to the target data type.
        /// </summary>
        /// <param name="dataTypeExpression">Expression containing the target data type.</param>
        /// <param name="inputExpression">Expression to attempt to convert, currently constants are supported.</param>
        /// <param name="reducedExpression">If the expression is able to be converted successfully, it will be copied
        /// here, otherwise this will be null.</param>
        /// <returns>True if we could convert the expression, otherwise false.</returns>
        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, 
            ConstantSqlExpression inputExpression, out SqlExpression reducedExpression)
        {
            // CAST has no style argument, so it converts as style 0, which hex-encodes text when
            // the target is binary.
            return TryReduce(dataTypeExpression, inputExpression, 0, out reducedExpression);
        }

        /// <summary>
        /// Attempt to convert the input expression to the target data type.
        /// Some conversions may be aware of the style parameter, such as "BINARY <-> VARCHAR".
        /// </summary>
        /// <param name="dataTypeExpression">Expression containing the target data type.</param>
        /// <param name="inputExpression">Expression to attempt to convert, currently constants are supported.</param>
        /// <param name="style">Style parameter for convert functions like BINARY <-> VARCHAR. TSQL SS only.</param>
        /// <param name="reducedExpression">If the expression is able to be converted successfully, it will be copied
        /// here, otherwise this will be null.</param>
        /// <returns>True if we could convert the expression, otherwise false.</returns>
        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, 
            ConstantSqlExpression inputExpression, int style, out SqlExpression reducedExpression)
        {
            reducedExpression = null;

            // Normalise the case once so every type check gets the same name however the query
            // spelled it.
            var dataType = dataTypeExpression.Name.ToLowerInvariant();

            // Any other constant kind, such as NULL, matches no case and leaves the result null,
            // so the method returns false.
            switch (inputExpression)
            {
                case StringConstantSqlExpression stringInputExpression:
                    reducedExpression = ConvertStrings(style, dataType, stringInputExpression);
                    break;
                case BinaryConstantSqlExpression binaryInputExpression:
                    reducedExpression = ConvertBinary(style, dataType, binaryInputExpression);
                    break;
                case NumberConstantSqlExpression numberInputExpression:
                    reducedExpression = ConvertNumeric(style, dataType, numberInputExpression);
                    break;
            }

            return reducedExpression != null;
        }

        /// <summary>
        /// Convert numeric input.
        /// </summary>
        /// <param name="style">Style parameter for conversion. TSQL specific.</param>
        /// <param name="dataType">Target data type string.</param>
        /// <param name="numberConstantSqlExpression">Input numeric expression.</param>
        /// <returns>If able to convert, otherwise null.</returns>
        private static SqlExpression ConvertNumeric(int style, string dataType, 
            NumberConstantSqlExpression numberConstantSqlExpression)
        {
            SqlExpression result = null;

            if (TSqlDataTypes.IsNumeric(dataType))
            {
                // Numeric to numeric keeps the value unchanged; no range or precision of the
                // target type is applied.
                result = numberConstantSqlExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsCharString(dataType))
            {
                // Invariant culture keeps '.' as the decimal separator, e.g. 1.5 becomes "1.5"
                // whatever the thread culture.
                result = new StringConstantSqlExpression()
                {
                    Value = Convert.ToString(numberConstantSqlExpression.CoerceToDecimal(), 
                        System.Globalization.CultureInfo.InvariantCulture)
                };
            }
            else if (TSqlDataTypes.IsBinary(dataType))
            {
                if (style == 0)
                {
                    // The fraction is dropped, e.g. 255.9 becomes 0XFF and -1 becomes 0XFFFFFFFF;
                    // a value outside the int range is left unreduced.
                    var truncated = Math.Truncate(numberConstantSqlExpression.CoerceToDecimal());
                    if (truncated >= int.MinValue && truncated <= int.MaxValue)
                    {
                        result = new BinaryConstantSqlExpression()
                        {
                            Value = IntegerToHexString((int)truncated)
                        };
                    }
                }
                else
                {
                    // With a non-zero style the number is kept as it is.
                    result = numberConstantSqlExpression.CloneWithoutContext();
                }
            }

            return result;
        }

        /// <summary>
        /// Convert a binary input expression to any target data type.
        /// </summary>
        /// <param name="style">Style parameter for conversion. Specific to TSQL binary conversions.</param>
        /// <param name="dataType">Target data type.</param>
        /// <param name="binaryConstantSqlExpression">Binary input.</param>
        /// <returns>If able to convert, otherwise null.</returns>
        private static SqlExpression ConvertBinary(int style, string dataType, 
            BinaryConstantSqlExpression binaryConstantSqlExpression)
        {
            SqlExpression result = null;

            if (TSqlDataTypes.IsBinary(dataType))
            {
                result = binaryConstantSqlExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsCharString(dataType))
            {
                if (style == 0)
                {
                    // Style 0 decodes the hex bytes as UTF-8 text, e.g. 0X414243 becomes "ABC".
                    result = new StringConstantSqlExpression()
                    {
                        Value = HexStringToString(binaryConstantSqlExpression.Value)
                    };
                }
                else
                {
                   // Other styles keep the hex digits as literal text, e.g. "0X4142".
                   result = new StringConstantSqlExpression()
                    {
                        Value = binaryConstantSqlExpression.Value
                    };
                }
            }
            else if (TSqlDataTypes.IsNumeric(dataType))
            {
                // Styles 0 and 1 need a 0x prefix; without one nothing is folded.
                if (style == 0 || style == 1)
                {
                    if (binaryConstantSqlExpression.Value.StartsWith("0X", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        return null;
                    }
                }

                // Styles 1 and 2 require an even number of characters.
                switch (style)
                {
                    case 1:
                    case 2:
                        // Length counts the two-character prefix, so parity is unchanged by it;
                        // "0X414" (5 characters) is rejected.
                        if (binaryConstantSqlExpression.Value.Length % 2 == 1)
                        {
                            return null;
                        }
                        break;
                }

                // A failed parse leaves the result null, so the caller reports the conversion as
                // failed.
                if (TryParseHexStringToInteger(binaryConstantSqlExpression.Value, out var parsed))
                {
                    result = new IntegerConstantSqlExpression{Value = parsed};
                }
            }

            return result;
        }

        /// <summary>
        /// Convert a string input to any target data type.
        /// </summary>
        /// <param name="style">Style parameter for conversion. Specific to TSQL binary conversions.</param>
        /// <param name="dataType">Output data type.</param>
        /// <param name="stringInputExpression">String input constant</param>
        /// <returns>If able to perform the conversion, otherwise null.</returns>
        private static SqlExpression ConvertStrings(int style, string dataType, 
            StringConstantSqlExpression stringInputExpression)
        {
            SqlExpression result;
            // Date and time targets keep the text unchanged; the string is not parsed as a date.
            if (TSqlDataTypes.IsCharString(dataType) || TSqlDataTypes.IsDateTimey(dataType))
            {
                result = stringInputExpression.CloneWithoutContext();
            }
            else if (TSqlDataTypes.IsBinary(dataType))
            {
                if (style == 0)
                {
                    // Style 0 hex-encodes the UTF-8 bytes, e.g. "AB" becomes "0X4142".
                    result = new BinaryConstantSqlExpression()
                    {
                        Value = StringToHexString(stringInputExpression.Value)
                    };
                }
                else
                {
                    // Other styles treat the text as hex digits already.
                    result = new BinaryConstantSqlExpression()
                    {
                        Value = stringInputExpression.Value
                    };
                }
            }
            else if (TSqlDataTypes.IsNumeric(dataType) 
                     && long.TryParse(stringInputExpression.Value, out var longValue))
            {
                // The long parse comes first so "42" stays an integer; "4.2" fails it and reaches
                // the decimal branch.
                result = new IntegerConstantSqlExpression {Value = longValue};
            }
            else if (TSqlDataTypes.IsNumeric(dataType) && decimal.TryParse(stringInputExpression.Value, 
                         System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                         out var decimalValue))
            {
                result = new FloatingConstantSqlExpression {Value = decimalValue};
            }
            else
            {
                // Because of this fallback a string input never yields null, so string conversions
                // always succeed.
                result = stringInputExpression.CloneWithoutContext();
            }

            return result;
        }

        /// <summary>
        /// Perform string to hex string conversion.
        /// </summary>
        /// <param name="input">Input.</param>
        /// <returns>Hex string value representation, prepended with 0x.</returns>
        private static string StringToHexString(string input)
        {
            var hex = BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(input));
            // BitConverter gives "41-42"; removing the dashes leaves upper-case hex such as
            // "4142".
            hex = hex.Replace("-", "");
            return "0X" + hex;
        }

        /// <summary>
        /// Perform hex string to string conversion.
        /// </summary>
        /// <param name="hexInput">Hex input with or without preceeding 0x.</param>
        /// <returns>String output.</returns>
        private static string HexStringToString(string hexInput)
        {
            if (hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring("0X".Length);
            }

            // Integer division drops an odd trailing digit, e.g. "0X414" decodes only one byte.
            byte[] bytes = new byte[hexInput.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // A pair that is not hex makes Convert.ToByte throw FormatException, and it is not
                // caught here.
                bytes[i] = Convert.ToByte(hexInput.Substring(i*2, 2), 16);
            }

            // Byte sequences that are not valid UTF-8 decode to replacement characters.
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Perform integer to hex string conversion.
        /// </summary>
        /// <param name="input">Input integer.</param>
        /// <returns>Hex string, prepended with 0x.</returns>
        private static string IntegerToHexString(int input)
        {
            return $"0X{input:X}";
        }

        /// <summary>
        /// Attempt to parse a hex string with or without 0x preceeding to an integer.
        /// </summary>
        /// <param name="hexInput">Input hex string.</param>
        /// <param name="parsedInt">Parsed value, or 0 if parsing failed.</param>
        /// <returns>True if the input could be parsed, otherwise false.</returns>
        private static bool TryParseHexStringToInteger(string hexInput, out long parsedInt)
        {
            if (hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring("0X".Length);
            }

            try
            {
                // More than 16 digits overflows and is caught below; 16 digits with the top bit
                // set give a negative value, e.g. FFFFFFFFFFFFFFFF is -1.
                parsedInt = Convert.ToInt64(hexInput, 16);
                return true;
            }
            catch (Exception)
            {
                parsedInt = 0;
                return false;
            }
        }
    }
}
