using System;
using System.Runtime.Serialization;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// A exception relating to Policy
    /// </summary>
    [Serializable]
    public class PolicyFileException : Exception
    {
        /// <summary>
        /// Creates a new Policy exception
        /// </summary>
        public PolicyFileException()
        {
        }

        /// <summary>
        /// Creates a new Policy exception with a message
        /// </summary>
        /// <param name="message">the exception message</param>
        public PolicyFileException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new Policy exception with a message and inner exception
        /// </summary>
        /// <param name="message"> the exception message </param>
        /// <param name="e">an inner exception</param>
        public PolicyFileException(string message, Exception e) : base(message, e)
        {
        }

        /// <summary>
        /// Used for serialization purposes
        /// </summary>
        /// <param name="info">the serialization info</param>
        /// <param name="sc">the streaming context</param>
        protected PolicyFileException(SerializationInfo info, StreamingContext sc) : base(info, sc)
        {
        }
    }
}
