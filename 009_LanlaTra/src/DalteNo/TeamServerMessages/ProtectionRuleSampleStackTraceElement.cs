/*
 * Represents one stack frame of a protect rule sample (declaring class, method, file, line) and
 * formats it as text in ToString, caching the first non-empty result.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class ProtectionRuleSampleStackTraceElement
    {
        private string m_DeclaringClass;

        private string m_methodName;

        private string m_filename;

        private int m_lineNumber;

        /// <summary>
        /// Cache for ToString; it starts empty and, once filled, is never cleared, so changing a
        /// property afterwards does not change the text returned.
        /// </summary>
        private string m_toString = string.Empty;

        /// <summary>
        /// Serialize constructor
        /// </summary>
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
        public string DeclaringClass
        {
            get
            {
                return m_DeclaringClass;
            }

            set
            {
                m_DeclaringClass = value;
            }
        }

        [DataMember(Name = "methodName")]
        public string MethodName
        {
            get
            {
                return m_methodName;
            }

            set
            {
                m_methodName = value;
            }
        }

        [DataMember(Name = "fileName")]
        public string Filename
        {
            get
            {
                return m_filename;
            }

            set
            {
                m_filename = value;
            }
        }

        [DataMember(Name = "lineNumber")]
        public int LineNumber
        {
            get
            {
                return m_lineNumber;
            }

            set
            {
                m_lineNumber = value;
            }
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(m_toString))
            {
                // Both class and method are required; if either is null or empty, nothing is
                // cached and an empty string is returned, so a later call tries again.
                if (!string.IsNullOrEmpty(DeclaringClass) &&
                    !string.IsNullOrEmpty(MethodName))
                {
                    string trace = $"{DeclaringClass}.{MethodName}";
                    if (!string.IsNullOrEmpty(Filename))
                    {
                        trace += $" ({Filename}";
                        if (LineNumber > 0)
                        {
                            trace += $": {LineNumber.ToString()}";
                        }

                        trace += ")";
                    }

                    m_toString = trace;
                }
            }

            return m_toString;
        }
    }
}
