/*
 * Validates a list of key=value pairs separated by ',' or ';' with a single-pass state machine and
 * reports the first problem as the error message. The Key state collects characters until '=', and
 * the Value state collects them until a separator. A double quote switches to the Quotes state,
 * where separators and '=' are kept literally until the closing quote, and a backslash copies the
 * next character into the value. For example, "env=prod;team=a" is valid, while "env=prod;" fails
 * because it ends in the Key state with no value.
 */
using System;
using System.Text;

namespace DalteNo.Configurations.Validation
{
    public class MetadataValidator : IMetadataValidator
    {
        public bool IsValid(string value, out string error)
        {
            error = null;

            if (string.IsNullOrEmpty(value))
            {
                error = "Value cannot be null.";
                return false;
            }

            // A leading separator is caught here to give a clearer message; otherwise the Key
            // state would reject it as a key with no value.
            if (value[0] == ',' || value[0] == ';')
            {
                error = "Value should not start with separator characters ',' or ';'.";
                return false;
            }

            ParseState state = ParseState.Key;

            var key = new StringBuilder();
            var valueBuilder = new StringBuilder();

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                switch (state)
                {
                    case ParseState.Key:
                        switch (c)
                        {
                            case ',':
                            case ';':
                                error = $"Failed to find value following key: {key}";
                                return false;
                            case '=':
                                // Whitespace-only keys count as empty, so " =x" fails at position
                                // 1, while spaces around a non-empty key are kept as part of it.
                                if (string.IsNullOrEmpty(key.ToString().Trim()))
                                {
                                    error = $"Parsed null key at position {i}";
                                    return false;
                                }
                                state = ParseState.Value;
                                continue;
                            default:
                                key.Append(c);
                                continue;
                        }
                    case ParseState.Value:
                        switch (c)
                        {
                            case ',':
                            case ';':
                                // A separator closes the current pair, which needs a non-blank
                                // value. Both builders are then cleared so the next pair starts
                                // fresh; for "a=1,b=2" they clear after "1".
                                if (string.IsNullOrEmpty(valueBuilder.ToString().Trim()))
                                {
                                    error = $"Parsed null value for key '{key}'";
                                    return false;
                                }
                                key.Clear();
                                valueBuilder.Clear();
                                state = ParseState.Key;
                                continue;
                            case '=':
                                // An unquoted second '=' in a value is an error, so a value
                                // containing '=' must quote it or escape it with a backslash.
                                error = $"Unexpected '=' character at position {i} in value for key '{key}'.";
                                return false;
                            case '\\':
                                i++;
                                if (i == value.Length)
                                {
                                    error = "Value cannot end with an escape character '`'.";
                                    return false;
                                }
                                valueBuilder.Append(value[i]);
                                continue;
                            case '"':
                                state = ParseState.Quotes;
                                continue;
                            default:
                                valueBuilder.Append(c);
                                continue;
                        }
                    case ParseState.Quotes:
                        // Inside quotes every character goes into the value, the closing quote
                        // included, so a closed quoted value is never blank.
                        valueBuilder.Append(c);
                        switch (c)
                        {
                            case '"':
                                state = ParseState.Value;
                                continue;
                            case '\\':
                                i++;
                                if (i == value.Length)
                                {
                                    error = "Value cannot end with an escape character '`'.";
                                    return false;
                                }
                                valueBuilder.Append(value[i]);
                                continue;
                        }
                        break;
                }
            }

            // Ending in the Value state needs a non-blank final value, and ending in Quotes means
            // an unterminated string. Ending in Key means the last key, or an input that ends in a
            // separator, had no value.
            if (state != ParseState.Key)
            {
                if (state == ParseState.Quotes)
                {
                    error = $"Unterminated quote string for key '{key}' with value '{valueBuilder}'";
                    return false;
                }
            }
            else
            {
                error = $"Key specified without value: {key}";
                return false;
            }

            if (string.IsNullOrEmpty(valueBuilder.ToString().Trim()))
            {
                error = $"Parsed null value for key '{key}'";
                return false;
            }

            return true;
        }

        private enum ParseState
        {
            Key,
            Value,
            Quotes
        }
    }
}
