/*
 * Parses delimited key/value text into a StringDictionary in one pass with a state machine. Each
 * character changes the state, is skipped, goes into the key or value buffer, or raises an
 * ArgumentException that gives its position. A pair is stored at each pair delimiter met outside
 * quotes and once more at the end, so the last pair needs no trailing delimiter. For example,
 * Parse("a=1; b='x;y'", '=', ';') yields a = "1" and b = "x;y".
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
        /// Where the parser is within a pair. AfterKey means whitespace followed the key, so from
        /// then on only more whitespace or the key/value delimiter is accepted.
        /// </summary>
        private enum State
        {
            Key = 0,
            Value,
            SingleQuotedValue,
            DoubleQuotedValue,
            AfterKey,
            AfterKeyValueDelimiter,
            PairTransition,
        }

        /// <summary>
        /// Null text returns null and empty text returns an empty dictionary; a null or empty
        /// pair-delimiter array throws.
        /// </summary>
        public StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters)
        {
            if (text == null)
            {
                return null;
            }

            if (pairDelimiters == null)
            {
                throw new ArgumentNullException("pairDelimiters");
            }

            if (pairDelimiters.Length < 1)
            {
                throw new ArgumentException("There must be at least one pair delimiter.", "pairDelimiters");
            }

            var dictionary = new StringDictionary();

            // Starting in PairTransition means leading whitespace is skipped, and so are leading
            // pair delimiters, because an empty key is never stored.
            var currentState = State.PairTransition;
            StringBuilder builder = new StringBuilder();
            StringBuilder key = new StringBuilder();

            for (var i = 0; i < text.Length; ++i)
            {
                var c = text[i];

                if (currentState == State.Key || currentState == State.AfterKey)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        currentState = State.AfterKey;
                        continue;
                    }
                }

                // Skips whitespace before a key or value, so "a= 1" yields "1". Whitespace inside or
                // after a value is kept.
                if ((currentState == State.AfterKeyValueDelimiter || currentState == State.PairTransition) && char.IsWhiteSpace(c))
                {
                    continue;
                }

                // Delimiters and the other quote character inside a quoted value are kept as
                // literal text; only the quote that opened the value closes it.
                var isQuoted = currentState == State.SingleQuotedValue || currentState == State.DoubleQuotedValue;

                // Pair delimiters are tested before the key/value delimiter, so a character in
                // both roles acts as a pair delimiter. A pair may end only in Value or
                // PairTransition: "a;" and "a=;" throw, so an empty value must be quoted, as in
                // "a='';".
                if (pairDelimiters.Contains(c) && !isQuoted)
                {
                    if (currentState != State.Value && currentState != State.PairTransition)
                    {
                        throw new ArgumentException(string.Format("Illegal pair delimiter '{0}' at position {1} in '{2}'", c, i, text));
                    }

                    InsertKeyValuePair(dictionary, key, builder);
                    currentState = State.PairTransition;

                    continue;
                }

                if (c == keyValueDelimiter && !isQuoted)
                {
                    // A pair takes only one key/value delimiter: "=1" and "a=b=c" both throw.
                    if (currentState != State.Key && currentState != State.AfterKey)
                    {
                        throw new ArgumentException(string.Format("Illegal key/value delimiter '{0}' at position {1} in '{2}'", c, i, text));
                    }

                    currentState = State.AfterKeyValueDelimiter;

                    continue;
                }

                // A quote opens a value only right after the key/value delimiter, and the closing
                // quote returns to Value. Text after it is appended unquoted ("a='x'y" gives
                // "xy"), while a further quote throws.
                if (c == '\'' && currentState != State.DoubleQuotedValue)
                {
                    if (currentState != State.AfterKeyValueDelimiter && currentState != State.SingleQuotedValue)
                    {
                        throw new ArgumentException(string.Format("Illegal single quote at position {0} in '{1}'", i, text));
                    }

                    currentState = (currentState == State.SingleQuotedValue) ? State.Value : State.SingleQuotedValue;

                    continue;
                }

                if (c == '"' && currentState != State.SingleQuotedValue)
                {
                    if (currentState != State.AfterKeyValueDelimiter && currentState != State.DoubleQuotedValue)
                    {
                        throw new ArgumentException(string.Format("Illegal double quote at position {0} in '{1}'", i, text));
                    }

                    currentState = (currentState == State.DoubleQuotedValue) ? State.Value : State.DoubleQuotedValue;

                    continue;
                }

                // The first ordinary character sets its role: right after the delimiter it starts
                // a value, at a pair boundary it starts a key.
                if (currentState == State.AfterKeyValueDelimiter)
                {
                    currentState = State.Value;
                }

                if (currentState == State.PairTransition)
                {
                    currentState = State.Key;
                }

                if (currentState == State.Key)
                {
                    key.Append(c);
                    continue;
                }

                if (currentState == State.Value || currentState == State.SingleQuotedValue || currentState == State.DoubleQuotedValue)
                {
                    builder.Append(c);
                    continue;
                }

                // Only AfterKey reaches this point, so a key with inner whitespace, such as "a
                // b=1", fails here.
                throw new ArgumentException(string.Format("Invalid character at position {0} in '{1}'", i, text));
            }

            // Flushes the final pair. Text that ends mid-key or right after the delimiter, as in
            // "a=1;b" or "a=", stores that key with an empty value.
            InsertKeyValuePair(dictionary, key, builder);

            return dictionary;
        }

        private static void InsertKeyValuePair(StringDictionary dictionary, StringBuilder key, StringBuilder value)
        {
            // Empty keys from repeated or leading delimiters are dropped. StringDictionary
            // compares keys case-insensitively, so "A=1;a=2" makes Add throw.
            if (key.Length > 0)
            {
                dictionary.Add(key.ToString(), value.ToString());
            }

            key.Clear();
            value.Clear();
        }
    }
}
