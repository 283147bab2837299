using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Cancels when there are no earlier traces, so propagation only happens from
            // already-tainted data.
            if (previousTraces.Count == 0)
            {
                return true;
            }

            return false;
        }
    }

    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
    {
        private IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
        {
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Short-circuits: the first condition that cancels wins, so cheaper checks belong
            // earlier.
            for (int i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class EventLimitReached : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Cancels with no earlier traces, or when those traces have hit the event limit.
            if (previousTraces.Count == 0 || !PropagationHelper.DoPreviousTracesHaveLessThanEventLimit(previousTraces))
            {
                return true;
            }

            return false;
        }
    }


    public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Anchored full match against server variable names, so only exact names such as
        /// "HTTP_HOST" are treated as not risky.
        /// </summary>
        public static Regex WhitelistServerVariableNameRegex = new Regex("^(APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_TYPE|^CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SUBJECT|^GATEWAY_INTERFACE|^HTTP_HOST|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^URL)$", RegexOptions.Compiled);

        private string _paramType;

        public IgnoreSafeServerVariableValues(string paramType)
        {
            _paramType = paramType;
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Assumes at least one earlier trace and one parameter; an empty list or parameter
            // array throws here.
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE &&
                context.ParamArray[0] != null)
            {
                if (_paramType == "System.String")
                {
                    var paramString = context.ParamArray[0] as string;
                    return !string.IsNullOrEmpty(paramString) && WhitelistServerVariableNameRegex.IsMatch(paramString);
                }
                else if (_paramType == "System.Int32")
                {
                    // For the int overload, the index is turned into a key through the
                    // collection's Keys; this object must be a NameValueCollection.
                    var index = (int)context.ParamArray[0];
                    NameValueCollection source = (NameValueCollection)context.ThisObject;
                    var key = source.Keys[index];
                    return !string.IsNullOrEmpty(key) && WhitelistServerVariableNameRegex.IsMatch(key);
                }
            }

            return false;
        }
    }

    public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            return previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE;
        }
    }


    /// <summary>
    /// The sensors doesn't propagate tags across arrays, and sometimes a field parser will use
    /// a numeric key value on a value that came from a server variable, which in turn
    /// causes numeric tags to be propagated across huge amount of requests. This guard condition prevents
    /// numeric values from server variables from propagating in such a manner.
    /// </summary>
    public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
    {
        private static Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE)
            {
                // Only digit strings such as "42" are blocked; "4a" or "-1" still propagate.
                string targetString = target as string;
                if (targetString != null && _isNumeric.IsMatch(targetString))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class IgnoreInternedStrings : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            string targetString = target as string;
            // An interned string is shared across the process, so tagging it would mark unrelated
            // uses of the same literal.
            return targetString != null && string.IsInterned(targetString) != null;
        }
    }

    public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
    {
        // assume sources.length == 1
        // If source == "", skip source
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            // Only the first source is checked; an empty sources array throws.
            DataPointer pointer = sources[0];
            object obj = context.GetSpecifiedObject(pointer);
            if (obj == null)
            {
                return true;
            }

            // A non-string source also counts as empty here, since the as-cast yields null.
            if (string.IsNullOrEmpty(obj as string))
            {
                return true;
            }

            return false;
        }
    }

    public class IgnoreNullTargetCondition : IBeforeTraceLookupCondition
    {
        // If target == null, continue
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            if (target == null)
            {
                return true;
            }

            return false;
        }
    }

    public class IgnoreStringArrayWithOnlyInvalidElements : IBeforeTraceLookupCondition
    {
        // If target is string array, and none of it's elements have a value, continue
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            // A target that is not a string array leaves found false, so this condition also
            // cancels for every other target type.
            bool found = false;
            string[] targetArray = target as string[];
            if (targetArray != null)
            {
                for (int i = 0; i < targetArray.Length; i++)
                {
                    string s = targetArray[i];
                    if (!string.IsNullOrEmpty(s))
                    {
                        found = true;
                        break;
                    }
                }
            }

            return !found;
        }

    }

    public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
    {
        private IBeforeTraceLookupCondition[] _conditions;

        public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
        {
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            for (int i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target, sources))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class IgnoreNullOrEmptyStrings : IBeforeTraceLookupCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            // If target is not a string:
            // If target is a string and it's null or empty, continue
            string targetString = target as string;
            // Any non-string target also cancels, because the as-cast yields null.
            if (string.IsNullOrEmpty(targetString))
            {
                return true;
            }

            return false;
        }
    }

    public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            string O = context.ThisObject as string;
            string R = context.ReturnObject as string;
            // When the call returned the same instance it received, nothing new was made, so no
            // new trace is needed. Two nulls also match.
            if (object.ReferenceEquals(O, R))
            {
                return true;
            }
            
            return false;
        }
    }

    public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
    {
        private int ParameterIndex;

        public IgnoreUnchangedStringForStringP2R(int parameterIndex)
        {
            this.ParameterIndex = parameterIndex;
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            // Assumes ParameterIndex is within the parameter array; otherwise this throws.
            string P = context.ParamArray[ParameterIndex] as string;
            string R = context.ReturnObject as string;
            if (object.ReferenceEquals(P, R))
            {
                return true;
            }

            return false;
        }
    }

    public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
    {
        // Ignore case where compiler string interns the return.   Check length of string first.
        private static Regex _parameterizedQueryRegex = new Regex("^[a-z][0-9]$", RegexOptions.Compiled);

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            string R = context.ReturnObject as string;

            if (string.IsNullOrEmpty(R))
            {
                return true;
            }

            return DoesStringMatchInternHeuristic(R);
        }

        /// <summary>
        /// There is a weird case where SSQuerySensor causes us to miss an consistent propagation pattern
        /// because the return value gets passed though parameter interpolation in SSQuerySensor code.
        /// That causes C# to reuse the string in an execption ("SELECT * FROM sys.indexes WHERE ...") : System.String
        /// It sees the code the same as return "1". We're matching on interned, length < 3, and 0, 1, or 2 digit numbers
        /// or digit and alphanumeric string. If the intern thing ever changes, it would at least
        /// not throw an exception because everything is null/empty checked.
        /// 
        /// This pattern is likely to match normal patterns, so only apply this condition to return targets.
        /// 
        /// list = intern(new List<string>() { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "+", "-", "*", "/", @"\",
        ///        "?", "!", "@", "#", "$", "%", "^", "&", "(", ")", "{", "}", "[", "]", "=", "%3c", "%3e", ";", ":",
        ///        "' '", "'_'", "'/'", "'\\'", "'.'", "','", "''", "'\0'", "'\n'", "'\r'", "a1", "a2", "a3", "a4", "b1",
        ///        "b2", "b3", "b4", "c1", "c2", "c3", "c4" });
        /// 
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool DoesStringMatchInternHeuristic(string s)
        {
            // Only interned strings shorter than three characters are considered, e.g. "1" or
            // "b3"; "12" is interned but does not match the regex.
            if (s.Length < 3 && string.IsInterned(s) != null)
            {
                if (s.Length == 1)
                {
                    char c = s[0];
                    if (c == '0' || c == '1' || char.IsPunctuation(c) || char.IsWhiteSpace(c) || char.IsControl(c))
                    {
                        return true;
                    }
                }
                else if (s.Length == 2)
                {
                    if (_parameterizedQueryRegex.IsMatch(s))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public class CancelOnTrueBoolReturn : IBeforeTraceLookupCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
        {
            // Cancels when the bool return is true; false or non-bool returns continue.
            if (context.ReturnObject != null && context.ReturnObject is bool isOk && isOk)
            {
                return true;
            }

            return false;
        }
    }
}
