using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.IO;
using LanlaTra.Sensors;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// This class takes a StackTrace (of stack frames) and converts it into
    /// an array of the frame Signatures
    /// </summary>
    public class StackFrameResolver : IStackFrameResolver
    {
        /// <summary>
        /// Frames whose files sit under this folder get "()" and no file name.
        /// </summary>
        private static readonly string TemporaryASPNetFiles = "Temporary ASP.NET Files";
        private static readonly char[] InvalidPathChars = Path.GetInvalidPathChars();
        /// <summary>
        /// Signatures are cached per method for this resolver's lifetime; the line and file part is
        /// never cached because it differs from frame to frame.
        /// </summary>
        private readonly ConcurrentDictionary<MethodBase, string> _methodDictionary = new ConcurrentDictionary<MethodBase, string>();
        /// <summary>
        /// Shared empty result, returned when GetFrames gives null.
        /// </summary>
        private static readonly string[] EmptyStackStrings = new string[0];
        /// <summary>
        /// Returns an array of strings. Each string corresponds to a stack frame. 
        /// </summary>
        public string[] ResolveStackFrames(StackTrace stackTrace)
        {
            System.Diagnostics.StackFrame[] frames = stackTrace.GetFrames();

            if (frames == null)
                return EmptyStackStrings;

            // Frames with no signature are left out, so the result can be shorter than the stack.
            var stackFrameStringList = new List<string>(frames.Length);
            for (int i = 0; i < frames.Length; i++)
            {
                var frameString = StackFrameToString(frames[i]);
                if (!string.IsNullOrEmpty(frameString))
                {
                    stackFrameStringList.Add(frameString);
                }
            }
            return stackFrameStringList.ToArray();
        }

        /// <summary>
        /// Converts a StackFrame into a string with the Class name and method name.
        /// </summary>
        private string StackFrameToString(StackFrame stackFrame)
        {
            var method = stackFrame.GetMethod();
            // A frame with no method still produces an entry, so the frame is counted in the
            // output.
            if (method == null)
                return "unknown.null()";

            string frameResult;
            try
            {
                // If the cache throws, the signature is computed directly without caching, so the
                // frame is never lost.
                frameResult = _methodDictionary.GetOrAdd(method, StackTraceHelper.CreateFrameSig);
            }
            catch (OverflowException)
            {
                frameResult = StackTraceHelper.CreateFrameSig(method);
            }
            catch (NullReferenceException)
            {
                // I could try searching the stack till I find a non-null method,
                // but no point in the dictionary and such for the one failed lookup
                frameResult = StackTraceHelper.CreateFrameSig(method);
            }
            // An empty signature drops the frame entirely; the file part is not added on its own.
            if (string.IsNullOrEmpty(frameResult))
                return null;

            return frameResult + GetFileString(stackFrame);
        }

        /// <summary>
        /// Gets the file and line number for a stack frame
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public static string GetFileString(StackFrame frame)
        {
            // this substring is never found in the DUA.exe, but it's always found in 
            // the iis temp folder:
            // usually: C:\Windows\Microsoft.NET\Framework\[framework-ver]\Temporary ASP.NET Files\root\
            // confirmed: C:\Windows\Microsoft.NET\Framework\v2.0.50727\Temporary ASP.NET Files\root\
            string fileName = frame.GetFileName();
            // Without a file name, for example when there are no symbols, the frame ends with
            // "()".
            if (string.IsNullOrEmpty(fileName) || fileName.Contains(TemporaryASPNetFiles))
                return "()";

            fileName = GetFileNameWithoutPath(fileName);

            if (string.IsNullOrEmpty(fileName))
                return "()";

            int lineNumber = frame.GetFileLineNumber();

            // A line number of 0 means it is unknown, giving "(Foo.cs)" instead of "(Foo.cs:42)".
            if (lineNumber == 0)
                return "(" + fileName + ")";

            return "(" + fileName + ":" + lineNumber.ToString() + ")";
        }

        /// <summary>
        /// gets the filename (without the full path) from a path. uses many fallbacks because this
        /// is particularly error-prone
        /// </summary>
        /// <param name="path"></param>
        private static string GetFileNameWithoutPath(string path)
        {
            // Get the filename if possible
            try
            {
                // GetFileName throws ArgumentException when the path contains invalid characters
                // on this framework; the invalid characters are then removed and the call is tried
                // again.
                return Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
            }

            // There was an error, so try to remove bad chars and try again
            try
            {
                StringBuilder sb = new StringBuilder(path);
                for (int j = 0; j < InvalidPathChars.Length; j++)
                    sb.Replace(InvalidPathChars[j].ToString(), string.Empty);

                // If this retry fails too, an empty string is returned, and the caller turns it
                // into "()".
                return Path.GetFileName(sb.ToString());
            }
            catch (Exception)
            {
            }

            // If we are here we failed
            return string.Empty;
        }

    }
}
