/*
 * Parses delimited key/value text into a StringDictionary with a single-pass state machine. Parse
 * uses State to decide whether each character starts, extends or ends a key or value, and collects
 * the current pair in two shared StringBuilders. InsertKeyValuePair stores and resets that pair at
 * each unquoted pair delimiter and once more at the end of the text. Malformed input throws
 * ArgumentException naming the position.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace DalteNo.Parsing
{
    public class KeyValueParser : IKeyValueParser
    {
        /// <summary>
        /// PairTransition is before a key, AfterKey follows whitespace after a key, and
        /// AfterKeyValueDelimiter is before a value.
        /// </summary>
        private enum State
        {
            Key,
            Value,
            SingleQuotedValue,
            DoubleQuotedValue,
            AfterKey,
            AfterKeyValueDelimiter,
            PairTransition
        }

        public StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters)
        {
            // Null text yields null, while empty text yields an empty dictionary.
            if (text == null)
            {
                return null;
            }

            if (pairDelimiters == null)
            {
                throw new ArgumentNullException("pairDelimiters");
            }

            if (pairDelimiters.Length == 0)
            {
                throw new ArgumentException("There must be at least one pair delimiter.", "pairDelimiters");
            }

            var config = new StringDictionary();
            var keyBuilder = new StringBuilder();
            var valueBuilder = new StringBuilder();

            // Trace with '=' and ';' on "a=1; b='x;y'": a starts a Key, = gives
            // AfterKeyValueDelimiter, 1 is Value, ; stores a→1, the space is skipped, the quote
            // opens SingleQuotedValue so ; is kept, and the closing quote returns to Value, giving
            // b→x;y at the end.
            var state = State.PairTransition;
            var index = 0;
            while (index < text.Length)
            {
                var c = text[index];

                // Whitespace is tested before delimiters, so whitespace after a key is dropped,
                // while unquoted value whitespace is kept, trailing spaces included: "a=1 ;" gives
                // "1 ".
                if (state == State.Key || state == State.AfterKey)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        state = State.AfterKey;
                        index++;
                        continue;
                    }
                }
                else if ((state == State.AfterKeyValueDelimiter || state == State.PairTransition) && char.IsWhiteSpace(c))
                {
                    // Whitespace before a key or just after '=' is skipped, so a whitespace pair
                    // delimiter ends a pair only once a value has started.
                    index++;
                    continue;
                }


                if (!pairDelimiters.Contains(c))
                {
                    if (keyValueDelimiter == c)
                    {
                        if (state == State.SingleQuotedValue || state == State.DoubleQuotedValue)
                        {
                            valueBuilder.Append(c);
                        }
                        else
                        {
                            // Outside quotes the key/value delimiter is legal only right after a
                            // key, so "a=b=c" and "=1" throw.
                            if (state != State.Key && state != State.AfterKey)
                            {
                                throw new ArgumentException(
                                    $"Illegal key/value delimiter '{c}' at position {index} in '{text}'");
                            }

                            state = State.AfterKeyValueDelimiter;
                        }
                    }
                    else if (c == '\'' && state != State.DoubleQuotedValue)
                    {
                        if (state != State.AfterKeyValueDelimiter && state != State.SingleQuotedValue)
                        {
                            throw new ArgumentException($"Illegal single quote at position {index} in '{text}'");
                        }

                        // The matching quote returns to Value, so unquoted text after it is
                        // appended: "a='x'y" gives xy.
                        state = state == State.SingleQuotedValue ? State.Value : State.SingleQuotedValue;
                    }
                    else if (c == '"' && state != State.SingleQuotedValue)
                    {
                        if (state != State.AfterKeyValueDelimiter && state != State.DoubleQuotedValue)
                        {
                            throw new ArgumentException($"Illegal double quote at position {index} in '{text}'");
                        }

                        state = state == State.DoubleQuotedValue ? State.Value : State.DoubleQuotedValue;
                    }
                    else
                    {
                        // Also reached by the other quote kind inside a quoted value, which is
                        // kept as plain text.
                        if (state == State.AfterKeyValueDelimiter)
                        {
                            state = State.Value;
                        }
                        else if (state == State.PairTransition)
                        {
                            state = State.Key;
                        }

                        if (state == State.Key)
                        {
                            keyBuilder.Append(c);
                        }
                        else if (state == State.Value || state == State.SingleQuotedValue ||
                                 state == State.DoubleQuotedValue)
                        {
                            valueBuilder.Append(c);
                        }
                        else
                        {
                            // Reached from AfterKey, i.e. a key containing whitespace such as "a
                            // b=1".
                            throw new ArgumentException($"Invalid character at position {index} in '{text}'");
                        }
                    }

                    index++;
                    continue;
                }

                // Inside either kind of quotes a pair delimiter is part of the value.
                if (state == State.SingleQuotedValue)
                {
                    valueBuilder.Append(c);
                    index++;
                    continue;
                }

                if (state == State.DoubleQuotedValue)
                {
                    valueBuilder.Append(c);
                    index++;
                    continue;
                }

                // In PairTransition the key is empty so nothing is stored, which lets ";;" pass,
                // while "a;" or "a=;" throw.
                switch (state)
                {
                    case State.Value:
                    case State.PairTransition:
                        InsertKeyValuePair(config, keyBuilder, valueBuilder);
                        break;
                    default:
                        throw new ArgumentException(
                            $"Illegal pair delimiter '{c}' at position {index} in '{text}'");
                }

                state = State.PairTransition;

                index++;
            }

            // The last pair has no closing delimiter, so it is stored here in any state; a
            // trailing "a=" yields a→"".
            InsertKeyValuePair(config, keyBuilder, valueBuilder);

            return config;
        }
        
        /// <summary>
        /// Stores the pair only when the key is non-empty, then clears both builders.
        /// StringDictionary lowercases keys and Add throws on an existing key, so "A=1;a=2" fails.
        /// </summary>
        private static void InsertKeyValuePair(StringDictionary dictionary, StringBuilder key, StringBuilder value)
        {
            var keyBuilderLen = key.Length;
            if (0 < keyBuilderLen)
            {
                dictionary.Add(key.ToString(), value.ToString());
            }

            key.Clear();
            value.Clear();
        }
    }
}
