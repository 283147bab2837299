/*
 * Decides whether stack frames come from code outside a set of trusted class-name prefixes. A
 * class counts as custom when its name starts with none of the prefixes, and a stack counts as
 * custom when any frame's declaring class does.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.Utilities
{
    public class CodeOriginUtil
    {
        public readonly static string[] DefaultTrustedClassNames = { "System.", "Microsoft.", "Telrario", "Newtonsoft." };

        private readonly IList<string> _trustedClassNames;

        public CodeOriginUtil(IList<string> trustedClassNames = null)
        {
            // Null selects the default prefixes; otherwise the caller's list reference is stored
            // and used as is.
            _trustedClassNames = trustedClassNames ?? DefaultTrustedClassNames;
        }

        /// <summary>
        /// Plain prefix match, so "Telrario" without a trailing dot also covers any class name
        /// beginning with those letters.
        /// </summary>
        public bool IsCustomClass(string className)
        {
            for (var i = 0; i < _trustedClassNames.Count; i++)
                if (className.StartsWith(_trustedClassNames[i]))
                    return false;

            return true;
        }

        public bool DoesStackContainCustomCode(List<ProtectionRuleSampleStackTraceElement> frameList) 
        {
            var containsCustomCode = false;
            for (int i = 0; i < frameList.Count; i++)
            {
                containsCustomCode = IsCustomClass(frameList[i].DeclaringClass);
                // Stops at the first custom frame; an empty frame list returns false.
                if (containsCustomCode) break;
            }
            return containsCustomCode;
        }
    }
}
