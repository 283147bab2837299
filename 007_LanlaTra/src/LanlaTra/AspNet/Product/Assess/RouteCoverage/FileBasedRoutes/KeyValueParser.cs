/*
 * Splits flat text such as `a='x y' b=c` into a StringDictionary in one pass with a state machine.
 * Whitespace around keys and after the key/value delimiter is skipped, and quoted values may
 * contain both kinds of delimiter and whitespace. Each completed pair is flushed through
 * InsertKeyValuePair, which also resets the key and value builders shared across the loop.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{
    public class KeyValueParser : IKeyValueParser
    {
        /// <summary>
        /// Parses a string of key/value pairs into a dictionary.
        /// </summary>
        /// <param name="text">The raw text.</param>
        /// <param name="keyValueDelimiter">The delimiter that separates the key and value.</param>
        /// <param name="pairDelimiters">The delimiters that separate the key/value pairs.</param>
        public StringDictionary Parse(string text, char keyValueDelimiter, params char[] pairDelimiters)
        {
            // A null text gives null, while an empty string gives an empty dictionary.
            if (text == null)
                return null;

            if (pairDelimiters == null)
                throw new ArgumentNullException(nameof(pairDelimiters));
            int length = pairDelimiters.Length;
            if (length == 0)
                throw new ArgumentException("There must be at least one pair delimiter.", nameof(pairDelimiters));

            StringDictionary dictionary = new StringDictionary();
            var key = new StringBuilder();
            var value = new StringBuilder();

            State state = State.PairTransition;

            for (int cursorIndex = 0; cursorIndex < text.Length; cursorIndex++)
            {
                char character = text[cursorIndex];

                // Whitespace after a key
                if ((state == State.Key || state == State.AfterKey) && char.IsWhiteSpace(character))
                {
                    state = State.AfterKey;
                    continue;
                }

                if ((state == State.AfterKeyValueDelimiter || state == State.PairTransition) && char.IsWhiteSpace(character))
                    continue;

                // When a pair delimiter is hit insert the key/value pair.
                if (pairDelimiters.Contains(character))
                {
                    if (state == State.SingleQuotedValue || state == State.DoubleQuotedValue)
                    {
                        value.Append(character);
                        continue;
                    }

                    if (state != State.PairTransition && state != State.Value)
                        throw new ArgumentException(
                            $"Illegal pair delimiter '{character}' at position {cursorIndex} in '{text}'");

                    InsertKeyValuePair(dictionary, key, value);
                    state = State.PairTransition;
                    continue;
                }

                // It's an key/value delimiter then
                if (character == keyValueDelimiter)
                {
                    // Check if it's quoted
                    if (state == State.SingleQuotedValue || state == State.DoubleQuotedValue)
                    {
                        value.Append(character);
                        continue;
                    }

                    // The key/value delimiter is valid only right after a key, so the second '='
                    // in 'a=b=c' throws.
                    if (state != State.Key && state != State.AfterKey)
                        throw new ArgumentException(
                            $"Illegal key/value delimiter '{character}' at position {cursorIndex} in '{text}'");

                    state = State.AfterKeyValueDelimiter;
                    continue;
                }

                // An opening quote must follow the delimiter with only whitespace between. The
                // closing quote flushes the pair at once, so a='' still adds key a with an empty
                // value.
                if (character == '\'' && state != State.DoubleQuotedValue)
                {
                    if (state != State.AfterKeyValueDelimiter && state != State.SingleQuotedValue)
                        throw new ArgumentException($"Illegal single quote at position {cursorIndex} in '{text}'");

                    if (state == State.SingleQuotedValue)
                    {
                        InsertKeyValuePair(dictionary, key, value);
                        state = State.PairTransition;
                    }
                    else
                    {
                        state = State.SingleQuotedValue;
                    }
                    continue;
                }

                if (character == '"' && state != State.SingleQuotedValue)
                {
                    if (state != State.AfterKeyValueDelimiter && state != State.DoubleQuotedValue)
                        throw new ArgumentException($"Illegal double quote at position {cursorIndex} in '{text}'");

                    if (state == State.DoubleQuotedValue)
                    {
                        InsertKeyValuePair(dictionary, key, value);
                        state = State.PairTransition;
                    }
                    else
                    {
                        state = State.DoubleQuotedValue;
                    }
                    continue;
                }

                // Change state
                if (state == State.AfterKeyValueDelimiter)
                    state = State.Value;
                else if (state == State.PairTransition)
                    state = State.Key;

                // Add character
                if (state == State.Key)
                {
                    key.Append(character);
                }
                else if (state == State.Value || state == State.SingleQuotedValue || state == State.DoubleQuotedValue)
                {
                    value.Append(character);
                }
                else
                {
                    throw new ArgumentException($"Invalid character at position {cursorIndex} in '{text}'");
                }
            }

            // Flushes the last pair, which has no trailing delimiter; a key with no value, or an
            // unterminated quoted value, is added with whatever value text was collected.
            InsertKeyValuePair(dictionary, key, value);
            return dictionary;
        }

        /// <summary>
        /// A pair with an empty key is dropped, and both builders are cleared either way.
        /// StringDictionary treats keys case-insensitively, so Add throws when Language and
        /// language both appear.
        /// </summary>
        private static void InsertKeyValuePair(StringDictionary dictionary, StringBuilder key,
            StringBuilder value)
        {
            if (key.Length > 0)
                dictionary.Add(key.ToString(), value.ToString());

            key.Clear();
            value.Clear();
        }

        /// <summary>
        /// PairTransition serves both as the start state and as the state between pairs.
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
    }
}
