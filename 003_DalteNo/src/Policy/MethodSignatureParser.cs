/*
 * Splits a method signature string such as "ReturnType Namespace.Class.Method(Type1,Type2)" into
 * return type, declaring class, method name and parameter types, and stores them on a
 * MethodSignatureInfo built from the raw string. Every piece passes through GetTypeName, which
 * gives back text equal to its input.
 */
using DalteNo.Utilities;
using System;

namespace DalteNo.Policy
{
	public static class MethodSignatureParser
	{
		public static MethodSignatureInfo ParseMethodSignature(string methodSig)
		{
			if (string.IsNullOrEmpty(methodSig))
			{
				return null;
			}
			MethodSignatureInfo methodSignatureInfo = new MethodSignatureInfo(methodSig);
			int num = methodSig.IndexOf(" ", StringComparison.Ordinal);
			// No space, or a space at the very start, leaves only the raw signature set. Example:
			// "void System.Web.HttpResponse.AddHeader(System.String,System.String)" gives
			// ReturnType "void", ClassType "System.Web.HttpResponse", MethodName "AddHeader".
			if (num > 0)
			{
				methodSignatureInfo.ReturnType = GetTypeName(methodSig.Substring(0, num));
				string text = methodSig.Substring(num + 1);
				// A signature with a space but no "(" makes num2 -1, so the Substring below throws
				// ArgumentOutOfRangeException.
				int num2 = text.IndexOf("(", StringComparison.Ordinal);
				string text2 = text.Substring(0, num2);
				// Constructors appear as "Type..ctor"; splitting at the last dot would give "ctor"
				// and a class ending in ".", so all six characters of "..ctor" are cut instead.
				if (text2.EndsWith("..ctor"))
				{
					methodSignatureInfo.MethodName = ".ctor";
					methodSignatureInfo.ClassType = GetTypeName(text2.Substring(0, text2.Length - 6));
				}
				else
				{
					int num3 = text2.LastIndexOf(".", StringComparison.Ordinal);
					methodSignatureInfo.MethodName = GetTypeName(text2.Substring(num3 + 1));
					methodSignatureInfo.ClassType = GetTypeName(text2.Substring(0, num3));
				}
				int num4 = text.IndexOf(")", StringComparison.Ordinal);
				// Takes the text between the first "(" and the first ")", which is empty for a
				// method without parameters.
				string text3 = text.Substring(num2 + 1, num4 - num2 - 1);
				methodSignatureInfo.ParameterTypes = GetTypeNames(StringSplitUtil.Split(text3, StringSplitUtil.CommaSeparator));
			}
			return methodSignatureInfo;
		}

		private static string GetTypeName(string typeName)
		{
			if (typeName != null)
			{
				switch (typeName)
				{
				// Listed names return the equal string literal and any other name returns the
				// input itself, so the text never changes.
				case "System.String":
					return "System.String";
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
				case "System.Uri":
					return "System.Uri";
				case "System.DateTime":
					return "System.DateTime";
				case "System.IO.Stream":
					return "System.IO.Stream";
				}
			}
			return typeName;
		}

		private static string[] GetTypeNames(string[] typeNames)
		{
			string[] array = new string[typeNames.Length];
			for (int i = 0; i < typeNames.Length; i++)
			{
				array[i] = GetTypeName(typeNames[i]);
			}
			return array;
		}
	}
}
