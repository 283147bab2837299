/*
 * Builds a regular expression by appending fragments to one shared StringBuilder through chained
 * calls, each of which returns the same instance, so fragments appear in the final pattern in call
 * order. Methods that take literal text pass it through Escape first, while the class and pattern
 * methods append their arguments raw, so callers must supply valid regex syntax there. Build
 * compiles whatever has been accumulated so far and does not clear it, so later calls extend the
 * same pattern.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Protect.Rules
{
    public class PatternBuilder
    {
        /// <summary>
        /// Regex metacharacters that Escape prefixes with a backslash; any other character,
        /// including '/' and whitespace, is copied as is.
        /// </summary>
        private static readonly char[] EscapeChars = {'\\', '[', ']', '^', '(', ')', '-', '.', '?', '|', '{', '}', '+', '*', '$' };

        // for multi language quotes
        private const string QuotePattern = "('|\"|`|‘)";

        private const string Whitespaces = "\\s*";

        private const string WhitespacesRequired = "\\s+";

        private const string BlockCommentsAndSpaces = "(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)";

        private StringBuilder pattern;

        public PatternBuilder()
        {
            pattern = new StringBuilder(128);
        }

        public PatternBuilder SomeOrNoBlockCommentsAndSpaces()
        {
            pattern.Append(BlockCommentsAndSpaces);
            return this;
        }

        public PatternBuilder ZeroOrMoreSpaces()
        {
            pattern.Append(Whitespaces);
            return this;
        }

        public PatternBuilder AtLeastOneSpace()
        {
            pattern.Append(WhitespacesRequired);
            return this;
        }
  
        public PatternBuilder Quote()
        {
            pattern.Append(QuotePattern);
            return this;
        }
      

        public PatternBuilder JavascriptVariableIdentifiers()
        {
            pattern.Append("[a-zA-Z0-9_]+");

            return this;
        }

        /// <summary>
        /// Each literal is escaped and joined with '|' inside a capturing group, e.g. ("var",
        /// "let") gives (var|let); with no arguments the group is "()", which matches the empty
        /// string.
        /// </summary>
        public PatternBuilder AnyOfTheseStringLiterals(params string[] patterns)
        {
            StringBuilder builder = new StringBuilder(64);

            builder.Append("(");

            foreach (string str in patterns)
            {
                builder.Append(Escape(str));
                builder.Append("|");
            }

            // Drops the trailing '|' left by the loop; skipped when nothing was appended.
            if (patterns.Length != 0)
                builder.Remove(builder.Length - 1, 1);

            builder.Append(")");

            pattern.Append(builder.ToString());

            return this;
        }

        public PatternBuilder AnyOrNoneOfTheseStringLiterals(params string[] patterns)
        {
            StringBuilder builder = new StringBuilder(64);

            builder.Append("(");

            foreach (string str in patterns)
            {
                builder.Append(Escape(str));
                builder.Append("|");
            }

            if (patterns.Length != 0)
                builder.Remove(builder.Length - 1, 1);

            builder.Append(")");
            // Makes the whole alternation optional, so the fragment also matches where none of the
            // literals occur.
            builder.Append("{0,1}");

            pattern.Append(builder.ToString());

            return this;
        }

        public PatternBuilder Anything()
        {
            pattern.Append(".*");

            return this;
        }

        public PatternBuilder AnythingExcept(string str)
        {
            // One arbitrary character followed by any run of characters not in str, e.g. ";" gives
            // .[^;]*; escaping applies only to characters listed in EscapeChars.
            pattern.Append(".[^" + Escape(str) + "]*");
            return this;
        }    
        
        public PatternBuilder AnythingThenLiterally(string str)
        {
            return this.Anything().Literally(str);
        }

        /// <summary>
        /// Class contents are inserted raw between brackets, so ("a-z", "0-9") gives ([a-z]|[0-9]),
        /// which matches exactly one character.
        /// </summary>
        public PatternBuilder AnyCombinationOfClasses(params string[] classes)
        {
            var builder = new StringBuilder(64);
            builder.Append("(");
            foreach (string str in classes)
            {
                builder.Append("[");
                builder.Append(str);
                builder.Append("]");
                builder.Append("|");
            }
            if (classes.Length != 0)
                builder.Remove(builder.Length - 1, 1);

            builder.Append(")");

            pattern.Append(builder.ToString());

            return this;
        }

        public virtual PatternBuilder Literally(string str)
        {
            pattern.Append(Escape(str));
            return this;
        }

        /// <summary>
        /// The characters are not escaped, so ']' or '^' in chars changes the meaning of the class.
        /// </summary>
        public virtual PatternBuilder SomeOrNoneOfThese(string chars)
        {
            pattern.Append("[");
            pattern.Append(chars);
            pattern.Append("]*");

            return this;
        }

        /// <summary>
        /// For cnt 3 this appends [a-z]{3,}; because Build sets IgnoreCase it also matches
        /// uppercase letters.
        /// </summary>
        public virtual PatternBuilder LowercaseLettersOfAtLeast(int cnt)
        {
            pattern.Append("[a-z]{" + cnt + ",}");

            return this;
        }

        public virtual PatternBuilder NumbersAndLetters(bool atLeastOne)
        {
            pattern.Append("[a-zA-Z0-9]");

            if (atLeastOne)
                pattern.Append("+");
            else
                pattern.Append("*");

            return this;
        }

        private static string Escape(string str)
        {
            var builder = new StringBuilder(str.Length * 2);
            foreach (var c in str.ToCharArray())
            {
                // Only characters in EscapeChars are escaped; '/' passes through unchanged.
                if (PatternBuilder.RequiresEscape(c))
                    builder.Append('\\');

                builder.Append(c);
            }
            return builder.ToString();
        }

        private static bool RequiresEscape(char c)
        {
            return Array.IndexOf(PatternBuilder.EscapeChars, c) >= 0;
        }

        public Regex Build()
        {
            // Singleline lets '.' match newlines, so Anything and AnythingExcept can reach across
            // lines; IgnoreCase applies to every fragment, literals included.
            return new Regex(pattern.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public PatternBuilder LettersAtLeast(int cnt)
        {
            pattern.Append("[a-zA-Z]" + "{" + cnt + ",}");

            return this;
        }

        /// <summary>
        /// Unlike AnyOfTheseStringLiterals, entries are appended unescaped and treated as regex
        /// syntax.
        /// </summary>
        public PatternBuilder MatchesOneOfThesePatterns(params string[] patterns)
        {
            StringBuilder builder = new StringBuilder(64);

            builder.Append("(");

            foreach (string str in patterns)
            {
                builder.Append(str);
                builder.Append("|");
            }

            if (patterns.Length != 0)
                builder.Remove(builder.Length - 1, 1);

            builder.Append(")");

            pattern.Append(builder.ToString());

            return this;
        }
    }
}
