/*
 * Data contracts for a sample's start time with its elapsed value, and for one stack frame. The
 * frame builds a readable "Class.Method (File: Line)" string on its first call to ToString and
 * caches it.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ProtectRuleSampleTimestamp
    {
        public ProtectRuleSampleTimestamp()
        {
        }

        /// <summary>
        /// Elapsed is set to zero explicitly, so a sample built with only a start time reports no
        /// elapsed time.
        /// </summary>
        public ProtectRuleSampleTimestamp(DateTime startTime)
        {
            Start = startTime;
            ElapsedMilliseconds = 0L;
        }

        public ProtectRuleSampleTimestamp(DateTime startTime, long elapsedMs)
        {
            Start = startTime;
            ElapsedMilliseconds = elapsedMs;
        }

        [DataMember( Name="start" )]
        public DateTime Start { get; set; } = DateTime.UtcNow;

        [DataMember(Name = "elapsed" )]
        public long ElapsedMilliseconds { get; set; }
    }

    [DataContract]
    public class ProtectionRuleSampleStackTraceElement
    {
        /// <summary>
        /// Caches the ToString result. An empty value means the string has not been built yet.
        /// </summary>
        string _frameString = string.Empty;
        public ProtectionRuleSampleStackTraceElement()
        {
        }

        public ProtectionRuleSampleStackTraceElement(string declaringClass, string methodName, string filename, int lineNumber)
        {
            DeclaringClass = declaringClass;
            MethodName = methodName;
            Filename = filename;
            LineNumber = lineNumber;
        }

        [DataMember(Name = "declaringClass")]
        public string DeclaringClass { get; set; }

        [DataMember(Name = "methodName")]
        public string MethodName { get; set; }

        [DataMember(Name = "fileName")]
        public string Filename { get; set; }

        [DataMember(Name = "lineNumber")]
        public int LineNumber { get; set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(_frameString)
                && !string.IsNullOrEmpty(DeclaringClass)
                && !string.IsNullOrEmpty(MethodName))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}.{1}", DeclaringClass, MethodName);

                if (!string.IsNullOrEmpty(Filename))
                {
                    sb.AppendFormat(" ({0}", Filename);

                    if (LineNumber > 0)
                    {
                        sb.AppendFormat(": {0}", LineNumber);
                    }
                    sb.Append(")");
                }
                _frameString = sb.ToString();
            }

            return _frameString;
        }
    }
}
