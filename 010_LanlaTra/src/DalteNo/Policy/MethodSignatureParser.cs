/*
 * Splits a method signature such as "System.String System.IO.File.ReadAllText(System.String)" into
 * return type, declaring class, method name and parameter types, stored on a MethodSignatureInfo
 * built from the whole string. ParseMethodSignature locates the first space, the first '(', the
 * last '.' before it and the first ')', then routes every piece through GetTypeName, which returns
 * a string equal to its input.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Utilities;
namespace DalteNo.Policy
{
    /// <summary>
    /// Parser for method signature string.
    /// </summary>
    public static class MethodSignatureParser
    {
        /// <summary>
        /// Parses the given method signature string and returns the
        /// breakdown of the method signature into the full class-qualified
        /// method name as well as the parameter types of the method.
        /// </summary>
        [return: NotNullIfNotNull("methodSig")]
        public static MethodSignatureInfo? ParseMethodSignature(string? methodSig)
        {
            // Null or empty input yields null without any parsing.
            if (String.IsNullOrEmpty(methodSig))
            {
                return null;
            }
            MethodSignatureInfo mi = new MethodSignatureInfo(methodSig!);

            // extract return type
            int idx = methodSig!.IndexOf(" ", System.StringComparison.Ordinal);
            // With no space idx is -1, so no return type is set and the Substring below starts at
            // 0, treating the whole string as the method part; a leading space likewise leaves the
            // return type unset.
            if (idx > 0)
            {
                mi.ReturnType = GetTypeName(methodSig.Substring(0, idx));
            }

            // extract class-qualified method name
            string methodName = methodSig!.Substring(idx + 1);
            // extract param types
            int lpidx = methodName.IndexOf("(", System.StringComparison.Ordinal);
            // The signature must contain '(': otherwise lpidx is -1 and Substring throws
            // ArgumentOutOfRangeException.
            string s = methodName.Substring(0, lpidx);
            // Constructors need their own branch because a last-period split of "System.Uri..ctor"
            // would give "ctor" and "System.Uri."; dropping the six characters of "..ctor" leaves
            // class "System.Uri".
            if (s.EndsWith("..ctor"))
            {
                mi.MethodName = ".ctor";
                mi.ClassType = GetTypeName(s.Substring(0, s.Length - 6));
            }
            else
            {
                // For "System.IO.File.ReadAllText" this gives method "ReadAllText" and class
                // "System.IO.File"; with no period, period is -1 and the class Substring throws.
                int period = s.LastIndexOf(".", System.StringComparison.Ordinal);
                mi.MethodName = GetTypeName(s.Substring(period + 1));
                mi.ClassType = GetTypeName(s.Substring(0, period));
            }
            // An empty list "()" makes paramTypesStr empty, which is still passed to Split.
            int rpidx = methodName.IndexOf(")", System.StringComparison.Ordinal);
            string paramTypesStr = methodName.Substring(lpidx + 1, rpidx - lpidx - 1);
            mi.ParameterTypes = GetTypeNames(StringSplitUtil.Split(paramTypesStr, StringSplitUtil.CommaSeparator));

            return mi;
        }

        private static string GetTypeName(string typeName)
        {
            // Each case, default included, returns a string equal to typeName, so the value never
            // changes.
            switch (typeName)
            {
                case "void": return "void";
                case "System.Boolean": return "System.Boolean";
                case "System.String": return "System.String";
                case "System.Int32": return "System.Int32";
                case "System.Text.StringBuilder": return "System.Text.StringBuilder";
                case "System.Collections.Specialized.NameValueCollection": return "System.Collections.Specialized.NameValueCollection";
                case "System.Byte[]": return "System.Byte[]";
                case "System.Char[]": return "System.Char[]";
                case "System.String[]": return "System.String[]";
                case "System.Uri": return "System.Uri";
                case "System.DateTime": return "System.DateTime";
                case "System.IO.Stream": return "System.IO.Stream";
                case "System.Text.ValueStringBuilder": return "System.Text.ValueStringBuilder";
                case "System.Object": return "System.Object";
                case "System.Net.WebClient": return "System.Net.WebClient";
                case "System.Net.Http.HttpClient": return "System.Net.Http.HttpClient";
                case "System.Text.Encoding": return "System.Text.Encoding";
                case "System.Xml.XmlReader": return "System.Xml.XmlReader";
                case "System.IO.File": return "System.IO.File";
                case "System.Threading.CancellationToken": return "System.Threading.CancellationToken";
                case "System.Web.HttpRequest": return "System.Web.HttpRequest";
                default: return typeName;
            }
        }

        private static string[] GetTypeNames(string[] typeNames)
        {
            // Keeps the input's length and order.
            string[] returnArr = new string[typeNames.Length];
            for (int i = 0; i < typeNames.Length; i++)
            {
                returnArr[i] = GetTypeName(typeNames[i]);
            }
            return returnArr;
        }
    }
}
