/*
 * Extension methods that test whether a type or any of its base classes has a given name. The
 * match is made on the name text rather than on Type objects, and interfaces are not checked.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    public static class TypeUtil
    {
        /// <summary>
        /// Walks from t itself up through BaseType, comparing each Type.ToString() name, such as
        /// "System.Exception", with the given text by equality or by StartsWith.
        /// </summary>
        public static bool InheritsFrom(this Type t, string baseType, bool startsWith = false)
        {
            for (Type b = t; b != null; b = b.BaseType)
            {
                if (startsWith)
                {
                    if (b.ToString().StartsWith(baseType))
                        return true;
                }
                else
                {
                    if (b.ToString() == baseType)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if the type matches any name in the list, tried in list order.
        /// </summary>
        public static bool InheritsFrom(this Type t, List<string> baseTypes, bool startsWith = false)
        {
            for (var i = 0; i < baseTypes.Count; i++)
            {
                var baseType = baseTypes[i];
                if (InheritsFrom(t, baseType, startsWith))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
