/*
 * Exception type with the usual message and inner-exception constructors; the protected
 * SerializationInfo constructor lets the [Serializable] type be restored after serialization.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
    [Serializable]
    public class VersionMismatchException : Exception
    {
        public VersionMismatchException()
        {
        }

        public VersionMismatchException(string message) : base(message)
        {
        }

        public VersionMismatchException(string message, Exception inner) : base(message, inner)
        {
        }

        protected VersionMismatchException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
