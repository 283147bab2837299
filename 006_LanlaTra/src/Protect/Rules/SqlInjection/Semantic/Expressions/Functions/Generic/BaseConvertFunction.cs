/*
 * Folds CAST/CONVERT-style conversions of constant arguments into constant results, so derived
 * classes can replace a call with its literal value. The style-aware TryReduce switches on the
 * kind of input constant and on the upper-cased target type name, and handles character and binary
 * targets only. When no pairing or style applies, it leaves its out value null and returns false.
 * Binary values are carried as '0X'-prefixed hex text, which the private helpers build and parse.
 */
using System;
using System.Globalization;
using System.Text;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public abstract class BaseConvertFunction : FunctionSqlExpression
    {
        /// <summary>
        /// Conversion without a style argument, treated as style 0.
        /// </summary>
        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, ConstantSqlExpression inputExpression, out SqlExpression reducedExpression)
        {
            return TryReduce(dataTypeExpression, inputExpression, 0,  out reducedExpression);
        }
        protected virtual bool TryReduce(DataTypeConstantSqlExpression dataTypeExpression, ConstantSqlExpression inputExpression, int style, out SqlExpression reducedExpression)
        {
            // Starts null, so any input kind and target type pair not handled below, or an
            // unsupported style, makes the final check return false.
            reducedExpression = null;
            // Upper-cased with the invariant culture, so 'varchar' and 'VarChar' both match. Type
            // names not listed in the cases, such as NVARCHAR, are never reduced.
            var dataType = dataTypeExpression.Name.ToUpperInvariant();
            switch (inputExpression)
            {
                case StringConstantSqlExpression stringConstant when dataType == "VARCHAR" || dataType == "CHAR":
                    // Character to character needs no conversion, so the string constant is cloned
                    // as is.
                    reducedExpression = stringConstant.CloneWithoutContext();
                    break;
                case StringConstantSqlExpression stringConstant when dataType == "VARBINARY" || dataType == "BINARY":
                {
                    switch (style)
                    {
                        // Style 0 encodes the text as UTF-8 bytes in hex: 'AB' becomes the bytes
                        // 0x41 and 0x42 and the value '0X4142'.
                        case 0:
                            reducedExpression = new BinaryConstantSqlExpression()
                            {
                                Value = StringToHexString(stringConstant.Value)
                            };
                            break;
                        // Styles 1 and 2 treat the string as hex text already and copy it
                        // unchanged; any other style leaves the result null.
                        case 1:
                        case 2:
                            reducedExpression = new BinaryConstantSqlExpression()
                            {
                                Value = stringConstant.Value
                            };
                            break;
                    }
                    break;
                   
                }
                   
                case BinaryConstantSqlExpression binaryConstant when dataType == "VARCHAR" || dataType == "CHAR":
                {
                    switch (style)
                    {
                        // Style 0 decodes the hex digits back into UTF-8 text, the reverse of the
                        // string-to-binary case above.
                        case 0:
                            reducedExpression = new StringConstantSqlExpression()
                            {
                                Value = HexStringToString(binaryConstant.Value)
                            };
                            break;
                        case 1:
                        case 2:
                            reducedExpression = new StringConstantSqlExpression()
                            {
                                Value = binaryConstant.Value
                            };
                            break;
                    }
                    break;
                }
                case BinaryConstantSqlExpression binaryConstant when dataType == "VARBINARY" || dataType == "BINARY":
                {
                    reducedExpression = binaryConstant.CloneWithoutContext();
                    break;
                }
                   
                case NumberConstantSqlExpression numericConstant when dataType == "VARBINARY" || dataType == "BINARY":
                {
                    // The fraction is dropped toward zero first, so 255.9 becomes 255 and the
                    // value 0XFF; values outside the int range are left unreduced.
                    var truncated = Math.Truncate(numericConstant.CoerceToDecimal());
                    if (truncated >= int.MinValue && truncated <= int.MaxValue)
                    {
                        reducedExpression = new BinaryConstantSqlExpression()
                        {
                            Value = IntegerToHexString((int)truncated)
                        };
                    }
                    break;
                }
            }
            return reducedExpression != null;
        }

        private static string StringToHexString(string input)
        {
            // BitConverter gives dash-separated pairs such as '41-42', which the next line joins
            // into '4142'.
            string hex = BitConverter.ToString(Encoding.UTF8.GetBytes(input));
            hex = hex.Replace("-", "");
            return "0X" + hex;
        }

        private static string HexStringToString(string hexInput)
        {
            if( hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring("0X".Length);
            }
            // Each byte is read from two hex digits, so with an odd digit count the last digit is
            // ignored. A pair that is not hex makes Convert.ToByte throw FormatException.
            byte[] bytes = new byte[hexInput.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexInput.Substring(i * 2, 2), 16);
            }
            return Encoding.UTF8.GetString(bytes);
        }

        private static string IntegerToHexString(int input)
        {
            // Formats in upper-case hex with no padding; a negative int shows its two's-complement
            // bits, so -1 gives 0XFFFFFFFF.
            return string.Format("0X{0:X}", input);
        }

        private static int HexStringToInteger(string hexInput)
        {
            if (hexInput.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
            {
                hexInput = hexInput.Substring("0X".Length);
            }
            return int.Parse(hexInput, NumberStyles.HexNumber);
        }
    }
}
