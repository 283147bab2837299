/*
 * Splits signature text shaped like "ReturnType Namespace.Class.Method(Type,Type)" into a
 * MethodSignatureInfo that keeps the original text as its signature. Null or empty input returns
 * null. Input with no space after its first character returns an info object whose parts stay
 * unset.
 */
using System;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    public static class MethodSignatureParser
    {
        public static MethodSignatureInfo ParseMethodSignature(string methodSig)
        {
            if (!string.IsNullOrEmpty(methodSig))
            {
                var info = new MethodSignatureInfo(methodSig);
                var spaceIndex = methodSig.IndexOf(" ", StringComparison.Ordinal);
                // The first space splits the return type from the rest, so the return type itself
                // cannot contain a space.
                if (spaceIndex > 0)
                {
                    info.ReturnType = ConvertTypeNames(methodSig.Substring(0, spaceIndex));
                    var classAndMemberName = methodSig.Substring(spaceIndex + 1);
                    // The text after the space must contain "(" and ")", and a dot before the
                    // member name; otherwise the Substring calls throw
                    // ArgumentOutOfRangeException.
                    var paramIndexStart = classAndMemberName.IndexOf("(", StringComparison.Ordinal);
                    var typeAndMemberName = classAndMemberName.Substring(0, paramIndexStart);
                    // Constructor names join the class with a dot, as in "System.Uri..ctor", so
                    // splitting at the last dot would give "ctor" and "System.Uri.". Instead, the
                    // six characters "..ctor" are stripped, giving ClassType "System.Uri" and
                    // MethodName ".ctor".
                    if (typeAndMemberName.EndsWith("..ctor"))
                    {
                        info.MethodName = ".ctor";
                        info.ClassType = ConvertTypeNames(typeAndMemberName.Substring(0, typeAndMemberName.Length - 6));
                    }
                    else
                    {
                        // For example, "System.String.Concat" splits at the last dot into
                        // MethodName "Concat" and ClassType "System.String".
                        var methodTypeStart = typeAndMemberName.LastIndexOf(".", StringComparison.Ordinal);
                        info.MethodName = ConvertTypeNames(typeAndMemberName.Substring(methodTypeStart + 1));
                        info.ClassType = ConvertTypeNames(typeAndMemberName.Substring(0, methodTypeStart));
                    }

                    var endParamIndex = classAndMemberName.IndexOf(")", StringComparison.Ordinal);
                    // The text strictly between the first "(" and the first ")" is split on
                    // commas, so "Foo(System.String,System.Int32)" gives the two parameter type
                    // names.
                    var paramString = classAndMemberName.Substring(paramIndexStart + 1, endParamIndex - paramIndexStart - 1);
                    var parameterTypes = StringSplitUtil.Split(paramString, StringSplitUtil.CommaSeparator);
                    info.ParameterTypes = ConvertTypeNames(parameterTypes);
                }

                return info;
            }

            return null;
        }

        private static string ConvertTypeNames(string ret)
        {
            switch (ret)
            {
                case "void":
                    return "void";
                case "System.Boolean":
                    return "System.Boolean";
                case "System.Int32":
                    return "System.Int32";
                case "System.Text.StringBuilder":
                    return "System.Text.StringBuilder";
                case "System.Collections.Specialized.NameValueCollection":
                    return "System.Collections.Specialized.NameValueCollection";
                case "System.Byte[]":
                    return "System.Byte[]";
                case "System.Char[]":
                    return "System.Char[]";
                case "System.String[]":
                    return "System.String[]";
                case "System.String":
                    return "System.String";
                case "System.Uri":
                    return "System.Uri";
                case "System.DateTime":
                    return "System.DateTime";
                case "System.IO.Stream":
                    return "System.IO.Stream";
            }

            // Names not listed in the switch fall through and are returned as given.
            return ret;
        }

        private static string[] ConvertTypeNames(string[] ret)
        {
            // Returns a new array of the same length with each element mapped through the
            // single-name overload. A null array throws when its Length is read.
            var result = new string[ret.Length];
            for (var i = 0; i < ret.Length; i++)
            {
                result[i] = ConvertTypeNames(ret[i]);
            }

            return result;
        }
    }
}
