/*
 * Rewrites a .NET stack trace so that frames from allowed namespace prefixes stay readable and
 * every other frame line is replaced by a short hash. A lazily built regex picks out the frame
 * lines and captures each method path, and TrySanitizeStackTrace keeps or hashes each match and
 * joins them with newlines.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using DalteNo.Utilities;

namespace DalteNo.Telemetry
{
    public class ExceptionSanitizer
    {
        /// <summary>
        /// Prefixes are compared ordinally and so are case-sensitive; the trailing dot means a path
        /// such as "SystemX.Foo" does not pass.
        /// </summary>
        public static readonly string[] AllowedFrames = new[]
            { "Telrario.", "System.", "Microsoft." };

        private static readonly string _wordAt = "at";

        private Regex _frameRegex;
        public Regex FrameRegex
        {
            get
            {
                if (_frameRegex == null)
                {
                    // Matches one to three leading whitespace characters, the word at, and a
                    // method path up to the first parenthesis. For "   at
                    // System.IO.File.Open(String path)", group 1 is "System.IO.File.Open". Lines
                    // with no parenthesis, such as exception messages, do not match and are left
                    // out of the result.
                    _frameRegex = new Regex("^\\s{1,3}" + _wordAt + "\\s([^(]+)\\(.+\\r?$",
                        RegexOptions.Compiled | RegexOptions.Multiline);
                }

                return _frameRegex; 
            }
        }

        public bool TrySanitizeStackTrace(string stackTrace, out string sanitizedStackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace))
            {
                sanitizedStackTrace = stackTrace;
                return true;
            }

            var sb = new StringBuilder(stackTrace.Length);

            var matches = FrameRegex.Matches(stackTrace);
            // A null or empty trace counts as success, but a non-empty trace with no frame lines
            // fails with an empty result.
            if (matches.Count == 0)
            {
                sanitizedStackTrace = string.Empty;
                return false;
            }
            using var md5 = MD5.Create();
            foreach (Match match in matches)
            {
                var frame = match.Groups[0].Value.TrimEnd();
                var namespaceMethod = match.Groups[1].Value;

                // pass through our own and safe namespaces
                if (StringUtil.StartsWithAny(AllowedFrames, namespaceMethod, StringComparison.Ordinal))
                {
                    sb.Append(frame).Append(Environment.NewLine);
                }
                else
                {
                    // anonymize the method signature using an easy hash
                    sb.Append("   " + _wordAt + " ");
                    var byteArrayOfFrame = Encoding.ASCII.GetBytes(frame);
                    var hashOfFrame = md5.ComputeHash(byteArrayOfFrame);
                    // Hashes the whole trimmed frame line and keeps the first 8 bytes, so a hidden
                    // frame reads as the word at, 16 lowercase hex digits and "()"; ASCII encoding
                    // turns non-ASCII characters into '?' before hashing.
                    for (var i = 0; i < 8; i++)
                        sb.Append(hashOfFrame[i].ToString("x2"));
                    sb.Append("()");
                    sb.Append(Environment.NewLine);
                }
            }

            sanitizedStackTrace = sb.ToString();
            return true;
        }

    }
}
