/*
 * Extension methods that climb a type's BaseType chain and compare each type's ToString text with
 * a name, either exactly or as a prefix. The list overload stops at the first name that matches.
 * Prefix mode lets "System.Collections.Generic.List`1" match every constructed List type, whose
 * text continues with the type arguments in brackets.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    public static class TypeUtil
    {

        /// <summary>
        ///  returns true if the beginning of the string is equal to baseType
        /// </summary>

        public static bool InheritsFrom(this Type t, string baseType, bool startsWith = false)
        {
            while (t != null)
            {
                if (startsWith)
                {
                    if (t.ToString().StartsWith(baseType))
                    {
                        return true;
                    }
                }
                else
                {
                    if (t.ToString() == baseType)
                    {
                        return true;
                    }
                }

                // The walk ends after System.Object, whose BaseType is null, and it never visits
                // implemented interfaces.
                t = t.BaseType;
            }

            return false;
        }

        public static bool InheritsFrom(this Type t, List<string> baseTypes, bool startsWith = false)
        {
            foreach (var baseType in baseTypes)
            {
                if (InheritsFrom(t, baseType, startsWith))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
