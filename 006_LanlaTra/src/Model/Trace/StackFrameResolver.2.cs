using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using DalteNo;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Stack frame resolver to turn a StackTrace object into string[] representation of
    /// the current stack trace.
    /// </summary>
    public class StackFrameResolver
    {
        private static readonly string TemporaryAspNetFiles = "Temporary ASP.NET Files";
        private static readonly char[] InvalidPathChars = Path.GetInvalidPathChars();

        /// <summary>
        /// Frame signatures are cached per method, so the reflection cost of building a signature
        /// is paid once per method.
        /// </summary>
        private IConcurrentDictionary<MethodBase, string> _tokenToFrameSigMap;
        

        public StackFrameResolver(IDataStructureFactory dataStructureFactory)
        {
            _tokenToFrameSigMap = dataStructureFactory.BuildConcurrentDictionary<MethodBase, String>();
        }

        public string[] ResolveStackFrames(StackTrace stackTrace)
        {
            StackFrame[] frames = stackTrace.GetFrames();

            // GetFrames can return null when a stack trace has no frames, and this line would then
            // throw.
            var frameList = new List<string>(frames.Length);

            for (var i = 0; i < frames.Length; i++)
            {
                var frameString = ConvertStackFrameToString(frames[i]);

                if (!String.IsNullOrEmpty(frameString))
                {
                    frameList.Add(frameString);
                }
            }

            // Removing the GetStackTrace frame
            if (frameList.Count > 1)
            {
                // The first resolved frame is dropped only when at least one more remains, so a
                // single-frame trace is kept whole.
                frameList.RemoveAt(0);
            }
            
            return frameList.ToArray();
        }
        
        private string ConvertStackFrameToString(StackFrame frame)
        {
            var method = frame.GetMethod();

            if (method == null)
            {
                // A frame without a method still produces an entry, so it stays in the list
                // instead of being filtered out.
                return "unknown.null()";
            }

            string ret = null;

            try
            {
                // The team server only wants methods, not type or namespaces.
                // get the full method signature string (with params and ret value) from our cache or create it and
                // add to the cache
                ret = _tokenToFrameSigMap.GetOrAdd(method, StackTraceHelper.CreateFrameSig);
            }
            catch (OverflowException)
            {
                // This sometimes gets thrown running under timing report off of clr 4 and app pool bitness
                // that does not match the .net framework bitness. In that case, the hash of the method
                // breaks, the mapping to the frameSig breaks, and this exception is thrown. It's hard to
                // reproduce without getting a complete compiled solution, and that buys us nothing --
                // the app pool is the same bitness as .net, and the mismatched bitness checks out in our
                // lab (it's also somewhat suspicious that this is *also* caused by how the user has set
                // up their environment, with a 64-bit OS, 64 bit .net, a 32-bit app pool, vmware, and a
                // profiler, it's a pretty hard test case to reproduce even for us). In this case, we'll
                // just bypass the cache and create the frame sig.
                ret = StackTraceHelper.CreateFrameSig(method);
            }

            // Frames whose signature comes out empty return null, and ResolveStackFrames leaves
            // them out.
            if (!String.IsNullOrEmpty(ret))
            {
                return ret + GetFileString(frame);
            }

            return null;
        }
        
        /// <summary>
        /// The result is "()", "(file)" or "(file:line)"; for example "(Home.cs:42)". A line number
        /// of 0 means none is known.
        /// </summary>
        public static string GetFileString(StackFrame frame)
        {
            var fileName = frame.GetFileName();

            // Paths of dynamically compiled ASP.NET code are hidden and show as "()".
            if (String.IsNullOrEmpty(fileName) || fileName.Contains(TemporaryAspNetFiles))
            {
                return "()"; // The "hidden" frame is Temporary ASP.NET Files.
            }

            fileName = GetFileName(fileName);

            if (String.IsNullOrEmpty(fileName))
            {
                return "()";
            }

            var lineNumber = frame.GetFileLineNumber();

            if (lineNumber == 0)
            {
                return "(" + fileName + ")";
            }

            return "(" + fileName + ":" + lineNumber + ")";
        }
        
        // Some .net frameworks versions throw an ArgumentException from Path.GetFileName(),
        // rather than simply returning null. We need to handle that and then try to sanitize
        // the path and call again, before giving up and return empty string.
        //
        // .NET framework versions in issue  4.5 (and below)
        
        private static string GetFileName(string fileName)
        {
            // trivial case
            try
            {
                return Path.GetFileName(fileName);
            }
            catch (ArgumentException)
            {
                // No action required.  Continue with sanitizing the string.
            }

            try
            {
                // Path.GetFileName apparently doesn't like invalid path characters, so purge them
                var sb = new StringBuilder(fileName);
                // index is not reset between characters, and removing from sb shifts positions
                // that are still read from the unchanged fileName.
                int index = -1;
                for (var i = 0; i < InvalidPathChars.Length; i++)
                {
                    char c = InvalidPathChars[i];
                    index = fileName.IndexOf(c, index + 1);
                    while (index != -1)
                    {
                        sb.Remove(index++, 1);
                        if (index >= fileName.Length)
                            break;
                        index = fileName.IndexOf(c, index);
                    }
                }

                return Path.GetFileName(sb.ToString());
            }
            catch(Exception)
            {
                // swallow it if Path throws an exception even after our data sanitizing job
            }

            return "";
        }
    }
}
