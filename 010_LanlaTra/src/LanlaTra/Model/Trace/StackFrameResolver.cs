/*
 * Turns captured stack frames into either "Type.Method(file:line)" strings or structured trace
 * elements, for callers holding a StackTrace. ResolveStackFrames passes each frame through
 * ConvertStackFrameToString, which builds text with CreateFrameString and keeps it in
 * _tokenToFrameSigMap. ResolveProtectStackFrames builds elements and keeps them in a separate map.
 * The two maps are only shared between calls on the same instance. The static constructor fills
 * the invalid-path table and the shared empty arrays that are returned when GetFrames yields null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Reflection;
using System.Text;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using NLog;

namespace LanlaTra.Model.Trace
{
	/// <summary>
	/// Turns captured stack frames into text signatures or structured elements, dropping frames
	/// whose declaring type name starts with "Telrario". Results are cached per (method, line)
	/// pair, so frames of one method at different lines get separate entries.
	/// </summary>
	public class StackFrameResolver: IStackFrameResolver
	{
		private const string TemporaryAspNetFiles = "Temporary ASP.NET Files";
		private static readonly char[] InvalidPathChars;
		private static readonly string[] EmptyStringArray;
		private static readonly ProtectionRuleSampleStackTraceElement[] EmptyStackTraceElementArray;

		[Pure]
		public IReadOnlyList<string> ResolveStackFrames(StackTrace stackTrace)
		{
			StackFrame[] stackFrames = stackTrace.GetFrames();
			if (stackFrames == null)
			{
				return EmptyStringArray;
			}
			var methodList = new List<string>(stackFrames.Length);
			for (int j = 0; j < stackFrames.Length; j++)
			{
				var stackFrameStr = ConvertStackFrameToString(stackFrames[j]);
				// Telrario frames and frames with an empty signature come back as null and are
				// dropped here. A frame with no method comes back as "unknown.null()" and is kept.
				if (stackFrameStr == null || String.IsNullOrEmpty(stackFrameStr))
				{
					continue;
				}
				methodList.Add(stackFrameStr);
			}
			return methodList;
		}

		[Pure]
		public IReadOnlyList<ProtectionRuleSampleStackTraceElement> ResolveProtectStackFrames(StackTrace stackTrace)
		{
			StackFrame[] stackFrames = stackTrace.GetFrames();
			if (stackFrames == null)
			{
				return EmptyStackTraceElementArray;
			}
			var stackTraceElements = new List<ProtectionRuleSampleStackTraceElement>(stackFrames.Length);
			for (int j = 0; j < stackFrames.Length; j++)
			{
				StackFrame sf = stackFrames[j];
				MethodBase mb = sf.GetMethod();
				if (mb == null)
				{
					continue;
				}

				// When two threads miss at once, both build an element. GetOrAdd then returns
				// whichever was stored first, so every caller shares one instance per key.
				if (!_tokenToStackTraceElementMap.TryGetValue((mb, sf.GetFileLineNumber()),
					out ProtectionRuleSampleStackTraceElement ste))
				{
					string typeName = GetTypeNameFromMethodBase(mb);
					if (typeName != null)
					{
						typeName = string.Intern(typeName);
					}

					string methodName = mb.Name;
					if (methodName != null)
					{
						methodName = string.Intern(methodName);
					}

					string fileName = sf.GetFileName();
					// A missing file name is stored as an empty string, so an element never holds
					// a null file.
					fileName = fileName == null ? string.Empty : string.Intern(fileName);

					var newStackTraceElement = new ProtectionRuleSampleStackTraceElement(
						typeName, methodName, fileName, sf.GetFileLineNumber());

					ste = _tokenToStackTraceElementMap.GetOrAdd((mb, sf.GetFileLineNumber()), newStackTraceElement);
				}

				// The Telrario check runs after caching, so such frames are cached but filtered
				// out on every call.
				if (ste == null || IsTelrarioType(ste.DeclaringClass))
				{
					continue;
				}

				stackTraceElements.Add(ste);
			}

			return stackTraceElements;
		}

		public int CacheSize => _tokenToFrameSigMap.Count;

		public int ProtectCacheSize => _tokenToStackTraceElementMap.Count;

		public static string GetFileString(string fileName, int lineNumber)
		{
			if (string.IsNullOrEmpty(fileName) || fileName.Contains(TemporaryAspNetFiles))
			{
				return "()";
			}

			fileName = GetFileName(fileName);
			if (string.IsNullOrEmpty(fileName))
			{
				return "()";
			}
			if (lineNumber == 0)
			{
				return "(" + fileName + ")";
			}
			return "(" + fileName + ":" + lineNumber + ")";
		}

		public static string CreateFrameSig(MethodBase method)
		{
			string typeName = GetTypeNameFromMethodBase(method);
			// This returns null for Telrario types, which CreateFrameString and ResolveStackFrames
			// then treat as a frame to drop.
			return IsTelrarioType(typeName) ? null : typeName + "." + method.Name;
		}

		public static string GetTypeNameFromMethodBase(MethodBase method)
		{
			if (method.DeclaringType == null)
			{
				return "unknown";
			}
			// A nested type "Outer+Inner" becomes "Outer.Inner", so the signature reads with dots
			// only.
			return method.DeclaringType.ToString().Replace("+", ".");
		}

		private readonly ConcurrentDictionary<(MethodBase, int), string> _tokenToFrameSigMap
			= new ConcurrentDictionary<(MethodBase, int), string>();

		private readonly ConcurrentDictionary<(MethodBase, int), ProtectionRuleSampleStackTraceElement> _tokenToStackTraceElementMap
			= new ConcurrentDictionary<(MethodBase, int), ProtectionRuleSampleStackTraceElement>();

		private string ConvertStackFrameToString(StackFrame frame)
		{
			MethodBase methodBase = frame.GetMethod();
			if (methodBase == null)
			{
				return "unknown.null()";
			}

			string frameSig;
			try
			{
				// The key pairs the method with the line, so one method called from two lines gets
				// two cached strings.
				if (_tokenToFrameSigMap.TryGetValue((methodBase, frame.GetFileLineNumber()),
					out string methodSig))
				{
					frameSig = methodSig;
				}
				else
				{
					string sig = CreateFrameString(methodBase, frame.GetFileName(), frame.GetFileLineNumber());
					if (sig != null)
					{
						sig = string.Intern(sig);
					}
					frameSig = _tokenToFrameSigMap.GetOrAdd((methodBase, frame.GetFileLineNumber()), sig);
				}
			}
			catch (OverflowException)
			{
				// If the cache throws, the signature is built without caching so the frame is
				// still reported.
				frameSig = CreateFrameString(methodBase, frame.GetFileName(), frame.GetFileLineNumber());
			}
			catch (NullReferenceException)
			{
				frameSig = CreateFrameString(methodBase, frame.GetFileName(), frame.GetFileLineNumber());
			}

			// Empty text is turned into null, so callers have one value to test for "skip".
			return string.IsNullOrEmpty(frameSig) ? null : frameSig;
		}

		private static string GetFileName(string fileName)
		{
			try
			{
				return Path.GetFileName(fileName);
			}
			catch (ArgumentException) { }

			// Path.GetFileName rejected the name, so each invalid path character is removed from a
			// copy and the name is tried again.
			try
			{
				var sb = new StringBuilder(fileName);
				var index = -1;
				for (var i = 0; i < InvalidPathChars.Length; i++)
				{
					var invalidChar = InvalidPathChars[i];
					index = fileName.IndexOf(invalidChar, index + 1);
					while (index != -1)
					{
						sb.Remove(index++, 1);
						if (index >= fileName.Length)
						{
							break;
						}
						index = fileName.IndexOf(invalidChar, index);
					}
				}
				return Path.GetFileName(sb.ToString());
			}
			catch (Exception) { }
			// If the cleaned name still fails, the result is empty, and GetFileString renders that
			// as "()".
			return "";
		}

		private static bool IsTelrarioType(string typeName)
		{
			if (typeName == null)
			{
				return false;
			}
			// The comparison is ordinal and case-sensitive, so only names starting with the exact
			// prefix "Telrario" are treated as agent types.
			return typeName.StartsWith("Telrario", StringComparison.Ordinal);
		}

		static StackFrameResolver()
		{
			InvalidPathChars = Path.GetInvalidPathChars();
			EmptyStringArray = new string[0];
			EmptyStackTraceElementArray = new ProtectionRuleSampleStackTraceElement[0];
		}

		/// <summary>
		/// The result is null when the declaring type is a Telrario type. Otherwise the signature
		/// and the file part are joined, e.g. "A.B.Run(Foo.cs:42)".
		/// </summary>
		internal static string CreateFrameString(MethodBase methodBase, string fileName, int lineNumber)
		{
			string methodName = CreateFrameSig(methodBase);
			if (string.IsNullOrEmpty(methodName))
			{
				return null;
			}
			return methodName + GetFileString(fileName, lineNumber);
		}
	}
}
