/*
 * Tests an input string against one virtual-patch condition, using a substring, equality or regex
 * test chosen by Evaluation. For request URIs, case is ignored in both the ordinal string tests
 * and the regex that SetRegex builds. The regex is created lazily on the first MATCHES or
 * DOESNT_MATCH call and cached in _compareRegex.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;

    [DataContract]
    public class VirtualPatchCondition
    {
        /// <summary>
        /// Both regex cases share this field. It is built once from Value and Input at first use,
        /// so later changes to those properties do not change the pattern, and Equals ignores it.
        /// </summary>
        private Lazy<Regex> _compareRegex;

        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "value")] public string Value { get; set; }

        [DataMember(Name = "input")] public ConditionInputType Input { get; set; }

        [DataMember(Name = "evaluation")] public EvaluationType Evaluation { get; set; }

        /// <summary>
        /// Callers must pass a non-null value, because CONTAINS and DOESNT_CONTAIN call IndexOf on
        /// it.
        /// </summary>
        public bool Evaluate(string value)
        {
            StringComparison compareType = Input == ConditionInputType.REQUEST_URI
                                               ? StringComparison.OrdinalIgnoreCase
                                               : StringComparison.Ordinal;
            switch (Evaluation)
            {
                case EvaluationType.CONTAINS:
                    return value.IndexOf(Value, compareType) >= 0;
                case EvaluationType.DOESNT_CONTAIN:
                    return value.IndexOf(Value, compareType) == -1;
                case EvaluationType.EQUALS:
                    // For REQUEST_URI, a Value of "/Admin" equals the input "/admin"; for any
                    // other input type it does not.
                    return string.Compare(Value, value, compareType) == 0;
                case EvaluationType.DOESNT_EQUALS:
                    return string.Compare(Value, value, compareType) != 0;
                case EvaluationType.MATCHES:
                    _compareRegex = _compareRegex ??
                                    new System.Lazy<Regex>(() => SetRegex(this.Value, this.Input));
                    // A null Regex means the pattern failed to build, so matchesResult has no
                    // value and MATCHES returns false, while DOESNT_MATCH below returns true. A
                    // Value of "(" is one such pattern.
                    var matchesResult = this._compareRegex.Value?.IsMatch(value);
                    if (matchesResult.HasValue)
                        return matchesResult.Value;

                    return false;
                case EvaluationType.DOESNT_MATCH:
                    this._compareRegex = _compareRegex ??
                                         new System.Lazy<Regex>(() => SetRegex(this.Value, this.Input));
                    var doesntMatchResult = this._compareRegex.Value?.IsMatch(value);
                    if (doesntMatchResult.HasValue)
                        return !doesntMatchResult.Value;

                    return true;
            }

            // Any Evaluation value outside the six cases returns false.
            return false;
        }

        private static Regex SetRegex(string value, ConditionInputType inputType)
        {
            // Singleline lets "." match newlines, and Compiled trades construction cost for faster
            // repeated matching.
            var options = RegexOptions.Compiled | RegexOptions.Singleline;
            if (inputType == ConditionInputType.REQUEST_URI)
            {
                options |= RegexOptions.IgnoreCase;
            }

            try
            {
                return new Regex(value, options);
            }
            catch
            {
                return null;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            VirtualPatchCondition other = (VirtualPatchCondition)obj;
            return Name == other.Name &&
                   Value == other.Value &&
                   Input == other.Input &&
                   Evaluation == other.Evaluation;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
