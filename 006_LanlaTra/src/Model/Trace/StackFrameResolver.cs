using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using LanlaTra.Sensors;

namespace LanlaTra.Model.Trace
{
   public class StackFrameResolver: IStackFrameResolver
    {
        private static readonly string _temporaryAspNetFiles = "Temporary ASP.NET Files";

        /// <summary>
        /// Fetched once and used by every GetFileName cleanup pass.
        /// </summary>
        private static readonly char[] _invalidPathChars = Path.GetInvalidPathChars();

        /// <summary>
        /// Signatures are cached per method for the life of this resolver and never evicted.
        /// </summary>
        private readonly ConcurrentDictionary<MethodBase, string> _tokenToFrameSigMap = new ConcurrentDictionary<MethodBase, string>();

        private static readonly string[] _emptyStringArray = new string[] { };

        public string[] ResolveStackFrames(StackTrace stackTrace)
        {
            StackFrame[] frames = stackTrace.GetFrames();

            if (frames == null)
            {
                // A shared empty array is returned, so callers must not write to it.
                return _emptyStringArray;
            }
            var resultList = new List<string>(frames.Length);

            for (int i = 0; i < frames.Length; i++)
            {
                string frame = ConvertStackFrameToString(frames[i]);
                // Frames whose signature comes out null or empty are left out, so the result can
                // be shorter than the stack.
                if (!string.IsNullOrEmpty(frame))
                {
                    resultList.Add(frame);
                }
            }
            return resultList.ToArray();
        }

        private string ConvertStackFrameToString(StackFrame frame)
        {
            MethodBase methodBase = frame.GetMethod();

            if (methodBase == null)
            {
                // A frame with no method still gets a placeholder entry and is not left out.
                return "unknown.null()";
            }

            string methodSig;
            try
            {
                methodSig = _tokenToFrameSigMap.GetOrAdd(methodBase, StackTraceHelper.CreateFrameSig);
            }
            catch (OverflowException)
            {
                methodSig = StackTraceHelper.CreateFrameSig(methodBase);
            }
            catch (NullReferenceException)
            {
                methodSig = StackTraceHelper.CreateFrameSig(methodBase);
            }

            if (!string.IsNullOrEmpty(methodSig))
            {
                return methodSig + GetFileString(frame);
            }

            return null;
        }

        public static string GetFileString(StackFrame frame)
        {
            string filename = frame.GetFileName();

            // Paths inside temporary ASP.NET folders are shown as "()", just like frames with no
            // file.
            if (string.IsNullOrEmpty(filename) || filename.Contains(_temporaryAspNetFiles))
            {
                return "()";
            }

            filename = GetFileName(filename);

            if (string.IsNullOrEmpty(filename))
            {
                return "()";
            }

            int linenum = frame.GetFileLineNumber();

            // Line 0 means no line number is known, so only the file name is shown: "(Foo.cs)",
            // and with a line "(Foo.cs:42)".
            if (linenum == 0)
            {
                return "(" + filename + ")";
            }
            else
            {
                return "(" + filename + ":" + linenum + ")";
            }
        }

        /// <summary>
        /// Get file name without throwing exception. Attempt to clean up file name to get filename only
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetFileName(string fileName)
        {
            // Try to get file name
            try
            {
                return Path.GetFileName(fileName);
            }
            catch (ArgumentException)
            {
                // File name has some invalid characters and so GetFileName() throws exception
                // See https://docs.microsoft.com/en-us/dotnet/api/system.io.path.getfilename?redirectedfrom=MSDN&view=net-5.0#exceptions
            }
            
            // Clean up file name and try to get file name again.
            try
            {
                var pathStr = new StringBuilder(fileName);
                // Positions index the original fileName, while pathStr shrinks as characters are
                // removed.
                int badCharPosition = -1;

                // Try to find index of char in path
                for (int i = 0; i < _invalidPathChars.Length; ++i)
                {
                    char badChar = _invalidPathChars[i];

                    // Try to find index of bad char in path
                    badCharPosition = fileName.IndexOf(badChar, badCharPosition + 1);
                    while (badCharPosition != -1)
                    {
                        // Remove item from path
                        pathStr.Remove(badCharPosition++, 1);

                        if (badCharPosition >= fileName.Length)
                        {
                            // Exit while loop since we cannot remove any more bad chars
                            break;
                        }

                        // If we found bad char again, remove it again. Do this in while loop until bad char no longer found.
                        badCharPosition = fileName.IndexOf(badChar, badCharPosition);
                    }
                }

                // If this second attempt also fails, an empty string is returned and the frame
                // shows "()".
                return System.IO.Path.GetFileName(pathStr.ToString());
            }
            catch (Exception)
            {
                // Swallow all exceptions
            }
            
            // Shouldn't hit here, but just in case
            return "";
        }
    }
}
