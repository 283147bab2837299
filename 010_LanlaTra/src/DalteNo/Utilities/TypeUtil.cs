/*
 * Extension methods that test whether a type or any ancestor matches a name, exactly or by prefix.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    public static class TypeUtil
    {
        // follow inheritance one link at a time
        public static bool InheritsFrom(this Type t, string baseType, bool startsWith = false)
        {
            // The type itself is checked first, then each base type until BaseType returns null.
            while (t != null)
            {
                if (!startsWith)
                {
                    // Matching uses the ToString text, a namespace-qualified name such as
                    // "System.Exception".
                    if (t.ToString() == baseType) return true;
                }
                else if (startsWith && t.ToString().StartsWith(baseType))
                {
                    return true;
                }

                t = t.BaseType;
            }

            return false;
        }

        public static bool InheritsFrom(this Type t, List<string> baseTypes, bool startsWith = false)
        {
            // Returns on the first name that matches; an empty list gives false.
            for (var i = 0; i < baseTypes.Count; i++)
            {
                if (t.InheritsFrom(baseTypes[i], startsWith)) return true;
            }

            return false;
        }
    }
}
