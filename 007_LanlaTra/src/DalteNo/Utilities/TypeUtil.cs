/*
 * Extension methods that test whether a type, or any type in its base-class chain, matches a name
 * taken from Type.ToString(), either exactly or by prefix.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    public static class TypeUtil
    {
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

                // Walking up BaseType checks the type itself first, then each ancestor; the loop
                // ends after the root type, whose BaseType is null.
                t = t.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Returns true on the first name that matches; an empty list gives false.
        /// </summary>
        public static bool InheritsFrom(this Type t, List<string> baseTypes, bool startsWith = false)
        {
            for (int i = 0; i < baseTypes.Count; i++)
            {
                string baseType = baseTypes[i];
                if (t.InheritsFrom(baseType, startsWith))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
