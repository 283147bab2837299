/*
 * Decides whether two MethodBase values stand for the same method, for use as a hashed-collection
 * comparer. Equals returns true at once for the same reference (including two nulls). It then
 * rejects any pair whose hash codes differ, then compares declaring type, visibility flags,
 * parameter types in order, constructor kind and, for ordinary methods, return type.
 */
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Compares methods by declaring type, visibility, parameter types, kind and return type.
    /// </summary>
    public class MethodEqualityComparer : IEqualityComparer<MethodBase>
    {
        public bool Equals(MethodBase x, MethodBase y)
        {
            if ((object)x == (object)y)
            {
                return true;
            }

            // GetHashCode below returns this same value, so any two methods this comparer calls
            // equal always share a hash code, which the comparer contract requires.
            if (x.GetHashCode() != y.GetHashCode())
            {
                return false;
            }

            if (x.DeclaringType != y.DeclaringType)
            {
                return false;
            }

            if (x.IsPublic != y.IsPublic)
            {
                return false;
            }

            if (x.IsPrivate != y.IsPrivate)
            {
                return false;
            }

            var xParameters = x.GetParameters();
            var yParameters = y.GetParameters();

            if (xParameters.Length != yParameters.Length)
            {
                return false;
            }

            // Parameters are compared by position, so (int, string) and (string, int) do not
            // match.
            for (var i = 0; i < xParameters.Length; i++)
            {
                if (xParameters[i].ParameterType != yParameters[i].ParameterType)
                {
                    return false;
                }
            }

            if (x.IsConstructor != y.IsConstructor)
            {
                return false;
            }

            if (!x.IsConstructor && !y.IsConstructor)
            {
                var xMethod = x as MethodInfo;
                var yMethod = y as MethodInfo;
                // The return-type check runs only when both values cast to MethodInfo; if either
                // cast gives null, this check is skipped.
                if (xMethod != null && yMethod != null && xMethod.ReturnType != yMethod.ReturnType)
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(MethodBase obj)
        {
            return obj.GetHashCode();
        }
    }
}
