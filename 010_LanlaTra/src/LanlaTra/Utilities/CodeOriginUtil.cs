using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Contains the logic of where the sample code an runtime called came from.
    /// 
    /// NOTE: USES DEFAULTS, WHICH IS NOT BEST PRACTICE, BUT ALLOWS THIS CLASS TO BE SEALED FOR HEAP SNAPSHOTS
    /// </summary>
    public class CodeOriginUtil
    {
        private readonly IList<string> _trustedClassNames;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="trustedClassNames"></param>
        public CodeOriginUtil(IList<string> trustedClassNames = null)
        {
            // A null argument selects the shared default prefixes. The list is read without being
            // copied, so later changes to a passed list affect this instance.
            _trustedClassNames = trustedClassNames ?? DefaultTrustedClassNames;
        }

        /// <summary>
        /// Returns true if the class is a non-microsoft or non-system class name.
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        public bool IsCustomClass(string className)
        {
            // A missing declaring class counts as custom code, so unknown frames are never treated
            // as trusted.
            if (className == null || string.IsNullOrEmpty(className)) 
                return true;

            for (int i = 0; i < _trustedClassNames.Count; i++)
            {
                // This is a plain prefix match. "Telrario" has no trailing dot, so any class name
                // beginning with that text is trusted, for example "TelrarioFoo.Bar".
                if (className.StartsWith(_trustedClassNames[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True if the list contains any class that is considered "custom" code.Custom code listed
        /// as the declaring class in a stack frame, is not a custom class/library or a system class/library.
        /// </summary>
        /// <param name="frameList"></param>
        /// <returns></returns>
        public bool DoesStackContainCustomCode(IReadOnlyList<ProtectionRuleSampleStackTraceElement> frameList)
        {
            // Stops at the first custom frame. An empty frame list returns false.
            bool isCustomCode = false;

            for (var i = 0; i < frameList.Count; i++)
            {
                isCustomCode = IsCustomClass(frameList[i].DeclaringClass);
                if (isCustomCode)
                {
                    break;
                }
            }
            return isCustomCode;
        }

        /// <summary>
        /// Trimmed set of packages that are not "system"
        /// </summary>
        public static readonly string[] DefaultTrustedClassNames = new string[]
        {
            //Keep these as a set of class prefixes because Azure Function generated classes are priovided different package names
            //thus we cannot rely on only one value.
            "System.",
            "Microsoft.",
            "Telrario",
            "Newtonsoft.",
        };
    }
}
