using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Condition 
    /// </summary>
    [DataContract]
    public class VirtualPatchCondition
    {
        /// <summary>
        /// Cache the regex expression to improve performance
        /// </summary>
        private Lazy<Regex> _compareRegex;

        /// <summary>
        /// The name of HTTP reqeust input
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The validate value
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// the input type of HTTP request 
        /// </summary>
        [DataMember(Name = "input")]
        public ConditionInputType Input { get; set; }

        /// <summary>
        /// theconparison type bewteen the name and value
        /// </summary>
        [DataMember(Name = "evaluation")]
        public EvaluationType Evaluation { get; set; }

        /// <summary>
        /// Evaluate whether the input value matches the validate value of this virtual patch
        /// </summary>
        /// <param name="value"></param>
        /// <returns>True indicates the input value matches the condition</returns>
        public bool Evaluate(string value)
        {
            // Header values are compared case-insensitively and all other inputs case-sensitively;
            // for example, "GZIP" contains "gzip" only when the input is a header.
            StringComparison inputComparison = Input == ConditionInputType.HEADER ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            switch (Evaluation)
            {
                case EvaluationType.CONTAINS:
                    // Value is the pattern and value is the request data; an empty Value is found
                    // at index 0, so it always counts as contained.
                    return value.IndexOf(Value, inputComparison) >= 0;
                case EvaluationType.DOESNT_CONTAIN:
                    return value.IndexOf(Value, inputComparison) == -1;
                case EvaluationType.EQUALS:
                    // Compare returns 0 only for an exact match under the chosen comparison; the
                    // argument order does not change equality.
                    return string.Compare(Value, value, inputComparison) == 0;
                case EvaluationType.DOESNT_EQUALS:
                    return string.Compare(Value, value, inputComparison) != 0;
                case EvaluationType.MATCHES:

                    // The regex is built once from Value on first use; the instance keeps it for
                    // all later calls.
                    if (_compareRegex == null)
                    {
                        _compareRegex = new Lazy<Regex>(() => SetRegex(Value, Input));
                    }

                    var matchingRegEx = _compareRegex.Value;

                    // A pattern that fails to parse never matches.
                    if (matchingRegEx == null)
                    {
                        return false;
                    }

                    return matchingRegEx.IsMatch(value);

                case EvaluationType.DOESNT_MATCH:

                    if (_compareRegex == null)
                    {
                        _compareRegex = new Lazy<Regex>(() => SetRegex(Value, Input));
                    }

                    var notMatchingRegEx = _compareRegex.Value;

                    if (notMatchingRegEx == null)
                    {
                        // A pattern that fails to parse counts as "doesn't match", which is the
                        // opposite of the MATCHES result.
                        return true;
                    }

                    return !notMatchingRegEx.IsMatch(value);
                // An unknown evaluation type never matches.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Build regular expressions
        /// </summary>
        /// <param name="value">Target to build the regular expression against</param>
        /// <param name="inputType">Where the data being evaluated lives (Header, Parameter, etc)</param>
        /// <returns>Completed Regex if successful; null if failed</returns>
        private static Regex SetRegex(string value, ConditionInputType inputType)
        {
            // Singleline lets '.' match newlines, so multi-line values are tested as a whole.
            RegexOptions options = RegexOptions.Compiled | RegexOptions.Singleline;
            if (inputType == ConditionInputType.HEADER)
            {
                // Header regexes ignore case, the same way the string comparisons do.
                options |= RegexOptions.IgnoreCase;
            }

            // An invalid pattern must not throw while a request is being evaluated; it becomes
            // null, which the callers handle.
            try
            {
                return new Regex(value, options);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Conditions are equal by name, value, input type and evaluation type; the cached regex is
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            VirtualPatchCondition that = (VirtualPatchCondition)obj;

            return Name == that.Name
                   && Value == that.Value
                   && Input == that.Input
                   && Evaluation == that.Evaluation;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

    }
}
