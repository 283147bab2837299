using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Provides utilities for determining the origin of a stack frame in an event report.
    ///
    /// When reporting events, we only track stack frames from custom code, not from code within the Telrario library or
    /// other trusted assemblies.
    /// </summary>
    public class CodeOriginUtil
    {
        /// <summary>
        /// Entries are prefixes, not full class names.
        /// </summary>
        private readonly IList<string> _trustedClassNames;

        /// <summary>
        /// Null falls back to the shared DefaultTrustedClassNames array.
        /// </summary>
        public CodeOriginUtil(IList<string> trustedClassNames = null)
        {
            _trustedClassNames = trustedClassNames ?? DefaultTrustedClassNames;
        }

        /// <summary>
        /// A given class is considered to be custom if it does not start with any of the classnames stored in this
        /// instances _trustedClassNames. This method is effectively a negation of the StartsWith for trustedClassNames
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        public bool IsCustomClass(string className)
        {
            // The prefix check uses StartsWith(string), which is culture-sensitive. Since
            // "Telrario" has no trailing dot, it also matches names like "TelrarioFoo".
            for (var i = 0; i < _trustedClassNames.Count; i++)
            {
                var trustedClassName = _trustedClassNames[i];

                // A null className throws here.
                if (className.StartsWith(trustedClassName))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Iterates a list of stackframes to search for custom code on the stack.
        /// </summary>
        /// <param name="frameList"></param>
        /// <returns></returns>
        public bool DoesStackContainCustomCode(IReadOnlyList<ProtectionRuleSampleStackTraceElement> frameList)
        {
            var result = false;

            // Stops at the first custom frame. An empty list returns false.
            for (var i = 0; i < frameList.Count && !result; result = IsCustomClass(frameList[i].DeclaringClass), i++)
            {
            }

            return result;
        }

        /// <summary>
        /// Public mutable array: editing it changes the defaults for every instance created with no
        /// list.
        /// </summary>
        public static readonly string[] DefaultTrustedClassNames = {"System.", "Microsoft.", "Telrario", "Newtonsoft."};
    }
}
