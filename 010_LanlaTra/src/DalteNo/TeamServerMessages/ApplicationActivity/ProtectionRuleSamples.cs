using System;
using System.Collections.Generic;
using System.Text;

#if NETCOREAPP3_0 || NETSTANDARD2_0
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
#endif

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    [DataContract]
    public class ProtectRuleSampleDTM
    {
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }

        [DataMember(Name = "details")]
        public JRaw Details { get; set; }

        [DataMember(Name = "input")]
        public UserInputDTM Input { get; set; }

        [DataMember(Name = "request")]
        public HttpRequestDTM Request { get; set; }

        [DataMember(Name = "stack")]
        public IReadOnlyList<ProtectionRuleSampleStackTraceElement> Stack { get; set; }

        [DataMember(Name = "timestamp")]
        public ProtectRuleSampleTimestamp Timestamp { get; set; }
    }

    [DataContract]
    public class ProtectionRuleSampleStackTraceElement
    {
        private string _frameString = string.Empty;

        public ProtectionRuleSampleStackTraceElement()
        {
            DeclaringClass = "";
            MethodName = "";
            Filename = "";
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
            if (!string.IsNullOrEmpty(_frameString)) return _frameString;
            if (string.IsNullOrEmpty(DeclaringClass)) return _frameString;
            if (string.IsNullOrEmpty(MethodName)) return _frameString;
            var sb = new StringBuilder();
            sb.AppendFormat("{0}.{1}", DeclaringClass, MethodName);
            if (!string.IsNullOrEmpty(Filename))
            {
                sb.AppendFormat(" ({0}", Filename);
                if (LineNumber > 0) sb.AppendFormat(": {0}", LineNumber);
                sb.Append(")");
            }
            _frameString = sb.ToString();
            return _frameString;
        }
    }

    [DataContract]
    public class ProtectRuleSampleTimestamp
    {
        /// <summary>
        /// Represents the start time UTC
        /// </summary>
        [DataMember(Name = "start")]
        public DateTime Start { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Represents the duration of the event in milliseconds.
        /// </summary>
        [DataMember(Name = "elapsed")]
        public long ElapsedMilliseconds { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProtectRuleSampleTimestamp()
        {
            
        }

        /// <summary>
        /// Convenience constructor
        /// </summary>
        public ProtectRuleSampleTimestamp(DateTime startTime)
        {
            Start = startTime;
            ElapsedMilliseconds = 0;
        }

        /// <summary>
        /// Convenience constructor
        /// </summary>
        public ProtectRuleSampleTimestamp(DateTime startTime, long elapsedMs)
        {
            Start = startTime;
            ElapsedMilliseconds = elapsedMs;
        }
    }
}
